/*
 * Converts Revit materials into cached TextureSpec records for export, and writes color and
 * texture back into materials. BuildRenderMaterial reads the appearance asset through
 * ReadAssetAppearance, which resolves each bitmap path with ResolveTexturePath. That lookup uses a
 * folder list and a file-name index, each built once and kept in static fields. CreateMaterial
 * works the other way: it finds or creates a material by name, sets its color and transparency
 * from RGBA bytes, and attaches a texture through GetOrCreateAppearance and WriteTextureSize.
 * Cached results persist across calls until ClearCaches runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using App.Resources;
using Annotations;
using Budgeting;
using Diagnostics2;

namespace Excavation {
    internal static class MaterialConverter {
        /// <summary>
        /// Finished specs keyed by material element id. A hit returns the very same object, so
        /// every caller shares one spec per material.
        /// </summary>
        static readonly Dictionary<long, TextureSpec> _leidos = new Dictionary<long, TextureSpec>();

        /// <summary>
        /// Forces materials to be re-read and the library appearance asset to be looked up again.
        /// The texture folder list and file index are not reset here.
        /// </summary>
        public static void ClearCaches() {
            _leidos.Clear();
            _generico = null;
        }

        public static string SanitizeMaterialName(Material material) => MiscHelpers.NormalizeWhitespace(material.Name);

        /// <summary>
        /// Returns the cached spec when this material id was already converted; otherwise it builds
        /// one from the appearance asset, then applies the transparency and color fallbacks.
        /// </summary>
        public static TextureSpec BuildRenderMaterial(Material material) {
            if (_leidos.TryGetValue(ModelExtensions.ElementIdToLong(material.Id), out var y)) return y;
            var r = new TextureSpec { Nombre = SanitizeMaterialName(material) };

            // El color difuso y la textura se leen del asset visual; la transparencia parte de la del material.
            double[] difuso = null;
            // Clamped to 0..100 and scaled to 0..1, so 40 becomes 0.4, 150 becomes 1.0 and -5
            // becomes 0.
            double transp = Math.Max(0, Math.Min(100, material.Transparency)) / 100.0;
            string claseTextura = null;
            try {
                // Any failure while reading the asset is only logged. Conversion continues with
                // whatever was read, and the material color covers a missing diffuse.
                if (material.Document.GetElement(material.AppearanceAssetId) is AppearanceAssetElement apa && apa.GetRenderingAsset() is Asset asset) {
                    claseTextura = asset.Name;
                    ReadAssetAppearance(asset, material.Document, r, ref difuso);
                    // The asset's own transparency value is used only when the material has none
                    // and a name matches a keyword. Values of 0.01 or less are ignored, so 0.005
                    // leaves it at 0.
                    bool cristal = MiscHelpers.MatchesKnownKeyword(claseTextura) || MiscHelpers.MatchesKnownKeyword(material.Name);
                    if (transp <= 0 && cristal
                        && asset.FindByName(StringTable.ResourceString2171()) is AssetPropertyDouble d1 && d1.Value > 0.01)
                        transp = d1.Value;
                }
            } catch (Exception e) { ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2172() + material.Name, e); }

            // Un vidrio que sigue sin transparencia se exporta con 0.6 para que no quede opaco.
            if (transp <= 0 && MiscHelpers.MatchesKnownKeyword(claseTextura)) transp = 0.6;

            // Si el asset sólo trae el gris por defecto y no hay textura, manda el color del Material.
            var xp = material.Color;
            // Applies only when no texture was found. A default-gray diffuse is dropped in favor
            // of a valid material color, but an all-black material color (sum 0) keeps the gray.
            if (difuso != null && r.Textura == null && MiscHelpers.IsDefaultGray(difuso[0], difuso[1], difuso[2])
                && xp != null && xp.IsValid && (xp.Red + xp.Green + xp.Blue) > 0) difuso = null;

            if (difuso != null) r.FillColor = MiscHelpers.ToByteColor(difuso[0], difuso[1], difuso[2], transp);
            else {
                var col = material.Color;
                // Byte channels are scaled to 0..1, e.g. 255,128,0 becomes 1.0, about 0.502 and 0.
                // A null or invalid color falls back to light gray 0.80.
                r.FillColor = (col != null && col.IsValid)
                    ? MiscHelpers.ToByteColor(col.Red / 255.0, col.Green / 255.0, col.Blue / 255.0, transp)
                    : MiscHelpers.ToByteColor(0.80, 0.80, 0.80, transp);
            }
            // Stored even when reading the asset failed, so later calls return the fallback result
            // without retrying.
            _leidos[ModelExtensions.ElementIdToLong(material.Id)] = r;
            return r;
        }

        /// <summary>
        /// Fills color only while it arrives null, and fills the texture fields of spec. A resolved
        /// texture stops further bitmap searching.
        /// </summary>
        static void ReadAssetAppearance(Asset asset, Autodesk.Revit.DB.Document doc, TextureSpec spec, ref double[] color) {
            // Se recogen las propiedades difusas conocidas y las que tienen conexiones. El difuso se toma
            // de la primera que lo traiga y la textura del primer bitmap conectado que se encuentre en disco.
            var props = new List<AssetProperty>(MiscHelpers.PropiedadesDifusas.Select(asset.FindByName).Where(p => p != null));
            for (int i = 0; i < asset.Size; i++) {
                var p = asset[i];
                // Other properties join only if they have connected assets and pass
                // IsExcludedCategory. The Contains check keeps a known property from being listed
                // twice.
                if (p.NumberOfConnectedProperties > 0 && MiscHelpers.IsExcludedCategory(p.Name) && !props.Contains(p)) props.Add(p);
            }
            foreach (var p in props) {
                // Only a four-component double array supplies color; the fourth component is
                // discarded.
                if (color == null && p is AssetPropertyDoubleArray4d dif) {
                    var v = dif.GetValueAsDoubles();
                    if (v != null && v.Count >= 3) color = new[] { v[0], v[1], v[2] };
                }
                // Once a texture is set, the remaining properties are scanned only for color.
                if (spec.Textura != null || p.NumberOfConnectedProperties == 0) continue;
                foreach (Asset conectado in p.GetAllConnectedProperties().OfType<Asset>()) {
                    var s = conectado.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) as AssetPropertyString;
                    if (s == null || string.IsNullOrWhiteSpace(s.Value)) continue;
                    string picada = ResolveTexturePath(s.Value, doc);
                    // Only the first unresolved path is remembered as missing, and the next
                    // connected asset is still tried.
                    if (picada == null) { if (spec.TexturaFaltante == null) spec.TexturaFaltante = s.Value; continue; }
                    spec.Textura = picada;
                    // A texture found later clears the missing-texture marker.
                    spec.TexturaFaltante = null;
                    // Tamaño del motivo en pulgadas; si falta un lado se toma el otro, y si faltan ambos, 12.
                    spec.AnchoPulg = ReadTextureSizeInches(conectado, UnifiedBitmap.TextureRealWorldScaleX);
                    spec.AltoPulg = ReadTextureSizeInches(conectado, UnifiedBitmap.TextureRealWorldScaleY);
                    // Example: width 0 and height 24 give 24 by 24; both missing give 12 by 12.
                    if (spec.AnchoPulg <= 0) spec.AnchoPulg = spec.AltoPulg > 0 ? spec.AltoPulg : 12;
                    if (spec.AltoPulg <= 0) spec.AltoPulg = spec.AnchoPulg;
                    break;
                }
                // Stops scanning once both color and texture are known.
                if (spec.Textura != null && color != null) break;
            }
        }

        /// <summary>
        /// Returns inches, or 0 when the property is missing, not positive or fails to read. The
        /// value divided by the asset units for one meter gives meters, which are then converted to
        /// inches.
        /// </summary>
        static double ReadTextureSizeInches(Asset bitmap, string propiedad) {
            try {
                if (bitmap.FindByName(propiedad) is AssetPropertyDistance d && d.Value > 0) {
                    double um = ModelExtensions.ConvertMetersToAssetUnits(d, 1);
                    if (um > 0) return MiscHelpers.MetersToInches(d.Value / um);
                }
            } catch (Exception e) { ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2173(), e); }
            return 0;
        }

        /// <summary>
        /// Both caches are built lazily; null means not yet built.
        /// </summary>
        static Dictionary<string, string> _indiceTexturas;
        static List<string> _raices;

        /// <summary>
        /// Tries path variants over the library roots plus the document folder, where the first
        /// existing file wins. It then looks up each bare file name in the index, and returns null
        /// when neither step finds a file.
        /// </summary>
        static string ResolveTexturePath(string rutaGuardada, Autodesk.Revit.DB.Document doc) {
            // ToList makes a copy, so adding the document folder never alters the cached root
            // list.
            var raices = GetTextureRoots().ToList();
            try {
                var d = !string.IsNullOrEmpty(doc.PathName)
                    ? Path.GetDirectoryName(doc.PathName) ?? StringTable.DecodedString195()
                    : StringTable.DecodedString195();
                // Only a non-empty folder is added; an unsaved document has no PathName.
                if (d.Length > 0) raices.Add(d);
            }
            catch (Exception e) { ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2174(), e); }
            foreach (var c in MiscHelpers.ExpandPathVariants(rutaGuardada, raices)) if (File.Exists(c)) return c;
            var p = GetTextureIndex();
            // The stored value may hold several paths separated by '|'. Each is normalized to its
            // file name and looked up case-insensitively.
            foreach (var j in rutaGuardada.Split('|'))
                if (p.TryGetValue(MiscHelpers.GetFileNameSegment(MiscHelpers.NormalizePath(j)), out string r))
                    return r;
            return null;
        }

        /// <summary>
        /// Built once, from standard library folders under both common program-files locations plus
        /// folders listed in user configuration files.
        /// </summary>
        static IEnumerable<string> GetTextureRoots() {
            if (_raices != null) return _raices;
            var raices = new List<string>();
            foreach (var sf in new[] { Environment.SpecialFolder.CommonProgramFilesX86, Environment.SpecialFolder.CommonProgramFiles }) {
                try { var d = Path.Combine(Environment.GetFolderPath(sf), StringTable.ResourceString2175(), StringTable.ResourceString2176(), StringTable.ResourceString2177()); if (Directory.Exists(d)) raices.Add(d); } catch (Exception e) { ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2178(), e); }
            }
            // Rutas adicionales definidas en los archivos de configuración del usuario
            try {
                var ud = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.ResourceString2179(), StringTable.GetString670());
                if (Directory.Exists(ud)) {
                    foreach (var f in Directory.GetFiles(ud, StringTable.ResourceString2180(), SearchOption.AllDirectories)) {
                        foreach (var l in File.ReadAllLines(f)) {
                            // Only lines starting with the configured key count. A line without
                            // '=' makes IndexOf return -1, so the whole line is split.
                            if (!l.StartsWith(StringTable.ResourceString2181(), StringComparison.OrdinalIgnoreCase)) continue;
                            // Each trimmed entry is kept only if that directory exists.
                            foreach (var d in (l.Substring(l.IndexOf('=') + 1)).Split('|'))
                                if (d.Trim().Length > 0 && Directory.Exists(d.Trim())) raices.Add(d.Trim());
                        }
                    }
                }
            } catch (Exception e) { ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2178(), e); }
            // Case-insensitive deduplication also removes the repeat when both program-files
            // locations are the same folder.
            _raices = raices.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return _raices;
        }

        /// <summary>
        /// Maps each bare file name, case-insensitively, to a full path across all roots, for a
        /// fixed set of extensions only.
        /// </summary>
        static Dictionary<string, string> GetTextureIndex() {
            if (_indiceTexturas != null) return _indiceTexturas;
            var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raiz in GetTextureRoots()) {
                try {
                    foreach (var f in Directory.EnumerateFiles(raiz, StringTable.ResourceString2182(), SearchOption.AllDirectories)) {
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        if (ext != StringTable.LookupString1615() && ext != StringTable.LookupString1616() && ext != StringTable.DecodedString360() && ext != StringTable.LookupString1617() && ext != StringTable.ResourceString2183() && ext != StringTable.ResourceString2184() && ext != StringTable.ResourceString2185()) continue;
                        string n = Path.GetFileName(f);
                        // For duplicate names the first file found wins, so library folders take
                        // precedence over user-configured ones.
                        if (!r.ContainsKey(n)) r[n] = f;
                    }
                } catch (Exception e) { ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2186(), e); }
            }
            _indiceTexturas = r;
            return r;
        }

        /// <summary>
        /// nombre is the material name, rgba holds at least four RGBA bytes, and anchoPulg and altoPulg
        /// are the texture width and height in inches. It changes the document, so a Revit transaction
        /// must be open.
        /// </summary>
        public static Autodesk.Revit.DB.Material CreateMaterial(Autodesk.Revit.DB.Document doc, Application app, string nombre, byte[] rgba, string textura, double anchoPulg, double altoPulg) {
            // Matching is case-insensitive, so an existing material with that name is overwritten
            // rather than duplicated.
            var m = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Material)).Cast<Autodesk.Revit.DB.Material>()
                   .FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase))
                   ?? (Autodesk.Revit.DB.Material)doc.GetElement(Autodesk.Revit.DB.Material.Create(doc, nombre));
            m.Color = new Autodesk.Revit.DB.Color(rgba[0], rgba[1], rgba[2]);
            // Alpha maps to transparency percent: 255 gives 0, 0 gives 100, and 128 gives
            // round(49.8) = 50.
            m.Transparency = (int)Math.Round((1 - rgba[3] / 255.0) * 100);
            // Without an existing texture file, only color and transparency are set.
            if (string.IsNullOrEmpty(textura) || !File.Exists(textura)) return m;
            // La textura y su tamaño se escriben en un asset visual propio del material.
            try {
                var apa = GetOrCreateAppearance(doc, app, m);
                if (apa == null) return m;
                using (var t = new AppearanceAssetEditScope(doc)) {
                    var asset = t.Start(apa.Id);
                    if (asset.FindByName(StringTable.ResourceString2187()) is AssetProperty dif) {   // se cuelga la textura del difuso
                        // A bitmap asset is connected only when the diffuse has none; an existing
                        // one is reused and rewritten.
                        if (dif.NumberOfConnectedProperties == 0) dif.AddConnectedAsset(StringTable.ResourceString2188());
                        if (dif.GetAllConnectedProperties().OfType<Asset>().FirstOrDefault() is Asset bmpAsset) {
                            if (bmpAsset.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) is AssetPropertyString path
                                && !path.IsReadOnly) path.Value = textura;
                            WriteTextureSize(bmpAsset, UnifiedBitmap.TextureRealWorldScaleX, anchoPulg);                     // ancho del motivo, en pulgadas
                            // Height falls back to width when not positive.
                            WriteTextureSize(bmpAsset, UnifiedBitmap.TextureRealWorldScaleY, altoPulg > 0 ? altoPulg : anchoPulg);         // alto del motivo, en pulgadas
                        }
                    }
                    t.Commit(true);
                }
                // Assigned after the edit scope commits. Shaded views then use the render
                // appearance.
                m.AppearanceAssetId = apa.Id;
                m.UseRenderAppearanceForShading = true;
            } catch (Exception err) { ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2189(), StringTable.ResourceString2190() + nombre + StringTable.DecodedString180() + err.Message, err); }
            return m;
        }

        /// <summary>
        /// Sizes that are not positive are skipped. Inches become meters by 0.0254 (12 in is 0.3048
        /// m), then the property's units.
        /// </summary>
        static void WriteTextureSize(Asset bitmap, string propiedad, double pulgadas) {
            if (pulgadas <= 0) return;
            try { if (bitmap.FindByName(propiedad) is AssetPropertyDistance d && !d.IsReadOnly) d.Value = ModelExtensions.ConvertMetersToAssetUnits(d, pulgadas * 0.0254); }
            catch (Exception e) { ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2191(), e); }
        }

        // Apariencia a la que se cuelga la textura y su tamaño: la propia del material si ya existe;
        // si no, se duplica una plantilla del documento o, en último término, se crea desde un asset
        // de la biblioteca de la aplicación.
        static AppearanceAssetElement GetOrCreateAppearance(Autodesk.Revit.DB.Document doc, Application app, Autodesk.Revit.DB.Material material) {
            // The prefix plus the sanitized material name marks an appearance owned by this
            // material.
            var nombre = StringTable.ResourceString2192() + MiscHelpers.SanitizeFileName(material.Name);
            // The current appearance is reused only if its name carries that owned prefix;
            // otherwise a shared appearance would be edited.
            if (doc.GetElement(material.AppearanceAssetId) is AppearanceAssetElement actual && actual.Name.StartsWith(nombre, StringComparison.OrdinalIgnoreCase)) return actual;
            var existente = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement)).Cast<AppearanceAssetElement>()
                            .FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase));
            if (existente != null) return existente;
            // A template is found by its rendering asset name, and an element whose asset throws
            // counts as no match.
            var plantilla = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement)).Cast<AppearanceAssetElement>()
                            .FirstOrDefault(x => { try { return x.GetRenderingAsset()?.Name == StringTable.GetString9049(); } catch { return false; } });
            // The template is duplicated under the owned name, so the template itself is never
            // edited.
            if (plantilla != null) return plantilla.Duplicate(nombre);
            // The application library asset is looked up once, trying the first name before the
            // second, and is cached until ClearCaches.
            if (_generico == null) {
                var tipos = app.GetAssets(AssetType.Appearance);
                _generico = tipos?.FirstOrDefault(x => x.Name == StringTable.GetString9050())
                            ?? tipos?.FirstOrDefault(x => x.Name == StringTable.GetString9049());
            }
            // Returns null when the library has neither asset, and CreateMaterial then leaves the
            // texture off.
            return _generico != null ? AppearanceAssetElement.Create(doc, nombre, _generico) : null;
        }

        static Asset _generico;
    }
}
