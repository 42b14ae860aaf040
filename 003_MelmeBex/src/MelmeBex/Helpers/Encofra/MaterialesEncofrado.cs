/*
 * Finds or creates three formwork materials by exact name and gives each an appearance, so callers
 * only get back an ElementId, or InvalidElementId on failure. Steel and brick fall back to
 * BrickFamilyBuilder.ApplyColorAndAppearance with a colour and library keys. Timber goes through
 * VestirMadera, which extracts the embedded wood images to disk through Textura. It then edits one
 * shared appearance asset so its diffuse map, and its bump map when available, point at those
 * files at a fixed real-world size. Textura keeps a per-file path cache, and the edits run inside
 * an AppearanceAssetEditScope that is committed or cancelled as a whole.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Addin.BrickPlacement;
using Annotations;
using Diagnostics2;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>Materiales del encofrado. Cada uno va vestido cuando se crea, porque la
    /// superficie en modelo usa la apariencia.
    ///
    /// EVVILIN Encofrado - Madera: textura de madera embebida o, si falta, color sólido.
    /// EVVILIN Encofrado - Acero: apariencia metálica de la biblioteca.
    /// EVVILIN Encofrado - Ladrillo: apariencia de albañilería de la biblioteca.</summary>
    public static class MaterialesEncofrado
    {
        public const string Madera = "EVVILIN Encofrado - Madera";
        public const string Acero = "EVVILIN Encofrado - Acero";
        public const string Ladrillo = "EVVILIN Encofrado - Ladrillo";
        public const string AparienciaMadera = "EVVILIN Madera aserrada de encofrado";

        private const string RecursoTexturas = "MelmeBex.Resources.Encofra.Texturas.";
        private const string ImagenMadera = "evvilin_encofrado_madera.jpg";
        private const string RelieveMadera = "evvilin_encofrado_madera_relieve.jpg";
        private const double MaderaAnchoM = 0.45;
        private const double MaderaLargoM = 0.9;

        private static readonly string[] BibliotecaMadera = new[] { "ACADGen-389", "ACADGen-422", "Wood-001" };
        private static readonly string[] AparienciaAcero = new[] { "InvMet-005", "ACADGen-306", "Metal-032" };
        private static readonly string[] AparienciaLadrillo = new[] { "Prism-886", "Prism-888", "Masonry-012" };
        /// <summary>
        /// Cache from resource file name to extracted path; a null entry records a failed
        /// extraction and is retried on the next call.
        /// </summary>
        private static readonly Dictionary<string, string> _texturas = new Dictionary<string, string>(StringComparer.Ordinal);

        public static ElementId DeMadera(Document doc) => Asegurar(doc, Madera, m => VestirMadera(doc, m));
        /// <summary>
        /// Steel and brick only receive colour and library appearance while the material has no
        /// appearance asset; an existing one is never replaced.
        /// </summary>
        public static ElementId DeAcero(Document doc) => Asegurar(doc, Acero, 140, 142, 148, "Metal", AparienciaAcero);
        public static ElementId DeLadrillo(Document doc) => Asegurar(doc, Ladrillo, 198, 104, 62, "Albañilería", AparienciaLadrillo);

        private static ElementId Asegurar(Document doc, string nombre, int r, int g, int b, string clase, string[] apariencias)
            => Asegurar(doc, nombre, m => { if (m.AppearanceAssetId == ElementId.InvalidElementId) BrickFamilyBuilder.ApplyColorAndAppearance(doc.Application, doc, m, r, g, b, clase, apariencias, 0d); });

        /// <summary>Busca o crea el material y lo viste. El vestido no se hace solo al crear:
        /// un material ya existente sin apariencia también la recibe.</summary>
        private static ElementId Asegurar(Document doc, string nombre, Action<Material> vestir)
        {
            // Returns before any query, so a null document yields InvalidElementId instead of an
            // exception caught below.
            if (doc == null) return ElementId.InvalidElementId;
            try
            {
                // The first material whose name matches exactly, case included, is reused; any
                // later duplicates with the same name are ignored.
                Material mat = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => string.Equals(m.Name, nombre, StringComparison.Ordinal));
                if (mat == null) mat = doc.GetElement(Material.Create(doc, nombre)) as Material;
                if (mat == null) return ElementId.InvalidElementId;
                // Runs for found and newly created materials alike, so an existing material that
                // is still undressed gets dressed on the next call.
                vestir(mat);
                return mat.Id;
            }
            catch (Exception ex)
            {
                // Any failure, including one inside the dressing action, is logged as a warning,
                // and the caller receives InvalidElementId rather than the partly prepared
                // material.
                EncofradoUtils.Log(nameof(MaterialesEncofrado), "No se pudo preparar el material '" + nombre + "': " + ex.Message, EncofradoUtils.LogLevel.Warning);
                return ElementId.InvalidElementId;
            }
        }

        /// <summary>Viste con la textura de madera. Solo actúa sin apariencia, sobre la
        /// apariencia propia o sobre una de madera de la suite: un material de otro sitio
        /// no se toca. Sin textura embebida se queda en color sólido.</summary>
        private static void VestirMadera(Document doc, Material m)
        {
            AppearanceAssetElement actual = doc.GetElement(m.AppearanceAssetId) as AppearanceAssetElement;
            bool vestido = actual != null && string.Equals(actual.Name, AparienciaMadera, StringComparison.Ordinal);
            // An appearance named "Brick", for example, is neither ours nor prefixed with the
            // suite's wood name, so the method leaves the material untouched.
            bool propia  = actual == null || actual.Name.StartsWith("EVVILIN Encofrado - Madera · ", StringComparison.Ordinal);
            if (!vestido && !propia) return;
            string difusa = Textura(ImagenMadera);
            if (difusa == null)
            {
                // Without the texture, only a material with no appearance at all gets the solid
                // colour; an appearance that is already assigned is kept as it is.
                if (actual == null) BrickFamilyBuilder.ApplyColorAndAppearance(doc.Application, doc, m, 194, 140, 89, "Madera", BibliotecaMadera, 0d);
                return;
            }
            // Skips the edit when the shared appearance already points at the same extracted file,
            // compared ignoring case; an empty RutaDifusa result never matches.
            if (vestido && string.Equals(RutaDifusa(actual), difusa, StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                // Reuses the assigned appearance, then one found by name, then a newly built one,
                // so every timber material shares a single asset named AparienciaMadera.
                AppearanceAssetElement apariencia = vestido ? actual : AppearanceAssetElement.GetAppearanceAssetElementByName(doc, AparienciaMadera) ?? Generica(doc);
                if (apariencia == null) return;
                using (AppearanceAssetEditScope edicion = new AppearanceAssetEditScope(doc))
                {
                    Asset activo = edicion.Start(apariencia.Id);
                    // Cancelling here discards the edit scope, so a failed diffuse mapping leaves
                    // the asset unchanged instead of half edited.
                    if (!Mapa(activo, Generic.GenericDiffuse, difusa)) { edicion.Cancel(); return; }
                    string relieve = Textura(RelieveMadera);
                    // Bump amount is set only when the relief image was extracted and actually
                    // mapped.
                    if (relieve != null && Mapa(activo, Generic.GenericBumpMap, relieve))
                        Numero(activo, Generic.GenericBumpAmount, 0.35);
                    Numero(activo, Generic.GenericGlossiness, 0.12);
                    Numero(activo, Generic.GenericReflectivityAt0deg, 0.03);
                    Numero(activo, Generic.GenericReflectivityAt90deg, 0.2);
                    edicion.Commit(true);
                }
                // The material is pointed at the appearance only after the commit, so a commit
                // that throws leaves the material's settings as they were.
                m.AppearanceAssetId = apariencia.Id;
                m.UseRenderAppearanceForShading = true;
                m.Color = new Autodesk.Revit.DB.Color(194, 140, 89);
                m.MaterialClass = "Madera";
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(nameof(MaterialesEncofrado), "Sin textura de madera para '" + m.Name + "': " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        private static AppearanceAssetElement Generica(Document doc) => Generica(doc, AparienciaMadera);

        /// <summary>Apariencia con ese nombre en el documento o, si no existe, una nueva
        /// genérica con difusa.</summary>
        internal static AppearanceAssetElement Generica(Document doc, string nombre)
        {
            // Looking up by name first keeps repeated calls from creating a second asset with the
            // same name.
            AppearanceAssetElement existente = AppearanceAssetElement.GetAppearanceAssetElementByName(doc, nombre);
            if (existente != null) return existente;
            return GenericaNueva(doc, nombre);
        }

        /// <summary>Crea la apariencia desde la biblioteca de madera de Revit; si ninguna
        /// está, duplica la primera apariencia genérica del documento.</summary>
        private static AppearanceAssetElement GenericaNueva(Document doc, string nombre)
        {
            IList<Asset> bibliotecas = doc.Application.GetAssets(AssetType.Appearance);
            foreach (string clave in BibliotecaMadera)
            {
                // Library keys are tried in array order, matched ignoring case, and an entry is
                // only used if it has a diffuse property to map onto.
                Asset encontrada = bibliotecas.FirstOrDefault(a => string.Equals(a.Name, clave, StringComparison.OrdinalIgnoreCase));
                if (encontrada?.FindByName(Generic.GenericDiffuse) != null) return AppearanceAssetElement.Create(doc, nombre, encontrada);
            }
            // Assets whose rendering data cannot be read count as non-matching instead of aborting
            // the search; if none qualifies, the method returns null.
            AppearanceAssetElement generica = new FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement)).Cast<AppearanceAssetElement>().FirstOrDefault(a => { try { return a.GetRenderingAsset()?.FindByName(Generic.GenericDiffuse) != null; } catch { return false; } });
            return generica?.Duplicate(nombre);
        }

        /// <summary>Encuadra el bitmap de una propiedad: 0,45×0,9 m sin giro ni desfase y
        /// con repetición.</summary>
        private static bool Mapa(Asset activo, string propiedad, string ruta) => Mapa(activo, propiedad, ruta, MaderaAnchoM, MaderaLargoM);

        /// <summary>
        /// Returns false, with nothing written, when the property is missing, cannot take a
        /// UnifiedBitmapSchema, or has a read-only file path. With 0.45 by 0.9, a board 1.8 m long
        /// shows the image twice along its length.
        /// </summary>
        internal static bool Mapa(Asset activo, string propiedad, string ruta, double anchoM, double largoM)
        {
            AssetProperty prop = activo.FindByName(propiedad);
            if (prop == null) return false;
            Asset bitmap = prop.NumberOfConnectedProperties > 0 ? prop.GetSingleConnectedAsset() : null;
            // A connected asset without a bitmap path string cannot take a file, so it is detached
            // and replaced with a fresh unified bitmap.
            if (bitmap != null && !(bitmap.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) is AssetPropertyString))
            {
                prop.RemoveConnectedAsset();
                bitmap = null;
            }
            if (bitmap == null)
            {
                if (!prop.IsValidSchemaIdentifier("UnifiedBitmapSchema")) return false;
                prop.AddConnectedAsset("UnifiedBitmapSchema");
                bitmap = prop.GetSingleConnectedAsset();
            }
            if (!(bitmap?.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) is AssetPropertyString archivo) || archivo.IsReadOnly) return false;
            archivo.Value = ruta;
            Distancia(bitmap, UnifiedBitmap.TextureRealWorldScaleX, anchoM);
            Distancia(bitmap, UnifiedBitmap.TextureRealWorldScaleY, largoM);
            Distancia(bitmap, UnifiedBitmap.TextureRealWorldOffsetX, 0);
            Distancia(bitmap, UnifiedBitmap.TextureRealWorldOffsetY, 0);
            // Offsets and angle are forced to zero, so earlier manual tweaks to the mapping are
            // overwritten on every dressing.
            Numero(bitmap, UnifiedBitmap.TextureWAngle, 0);
            if (bitmap.FindByName(UnifiedBitmap.TextureURepeat) is AssetPropertyBoolean urepetir && !urepetir.IsReadOnly) urepetir.Value = true;
            if (bitmap.FindByName(UnifiedBitmap.TextureVRepeat) is AssetPropertyBoolean vrepetir && !vrepetir.IsReadOnly) vrepetir.Value = true;
            return true;
        }

        private static void Distancia(Asset asset, string nombre, double metros)
        {
            if (!(asset.FindByName(nombre) is AssetPropertyDistance distancia) || distancia.IsReadOnly) return;
            // The metre value is passed through ModelExtensions.ConvertMetersToAssetUnits together
            // with the property itself. Missing or read-only properties are skipped silently, like
            // in Numero.
            distancia.Value = ModelExtensions.ConvertMetersToAssetUnits(distancia, metros);
        }

        internal static void Numero(Asset asset, string nombre, double valor)
        {
            if (!(asset.FindByName(nombre) is AssetPropertyDouble numero) || numero.IsReadOnly) return;
            numero.Value = valor;
        }

        /// <summary>Ruta de la textura difusa que lleva una apariencia, o cadena vacía.</summary>
        internal static string RutaDifusa(AppearanceAssetElement apariencia)
        {
            try
            {
                // Any missing link in the chain yields an empty string rather than null, and
                // exceptions are logged and also give an empty string.
                Asset difusa = apariencia.GetRenderingAsset()?.FindByName("generic_diffuse")?.GetSingleConnectedAsset();
                return (difusa?.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) as AssetPropertyString)?.Value ?? "";
            }
            catch (Exception ex) { ErrorLogger.LogException("Encofra", nameof(MaterialesEncofrado) + ".RutaDifusa", ex); return ""; }
        }

        /// <summary>Ruta absoluta de una textura embebida: se extrae a %ProgramData% (con
        /// caída en el perfil local) porque Revit la necesita en disco. Cacheada; se vuelve a
        /// extraer si el archivo en disco no coincide en tamaño.</summary>
        internal static string Textura(string archivo)
        {
            // A cached path is trusted only while the file still exists; a deleted file triggers a
            // new extraction.
            if (_texturas.TryGetValue(archivo, out string ruta) && ruta != null && File.Exists(ruta)) return ruta;
            string encontrada = null;
            // ProgramData is tried first, and an exception there, such as denied write access,
            // moves on to the local profile folder.
            foreach (Environment.SpecialFolder raiz in new[] { Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData })
                try
                {
                    using (Stream recurso = typeof(MaterialesEncofrado).Assembly.GetManifestResourceStream(RecursoTexturas + archivo))
                    {
                        // A missing resource ends the search for both folders, leaving the result
                        // null.
                        if (recurso == null) break;
                        string carpeta = Path.Combine(Environment.GetFolderPath(raiz), "Evvilin", "Texturas");
                        string destino = Path.Combine(carpeta, archivo);
                        // Only the file's length is compared, so a file with the same size as the
                        // resource but different contents is kept as it is.
                        if (!File.Exists(destino) || new FileInfo(destino).Length != recurso.Length)
                        {
                            Directory.CreateDirectory(carpeta);
                            // The resource is written to a temporary file first and then copied
                            // over the target, so a partially written stream never becomes the
                            // file at the destination path.
                            string temporal = destino + ".tmp";
                            using (FileStream flujo = File.Create(temporal)) recurso.CopyTo(flujo);
                            File.Copy(temporal, destino, true);
                            File.Delete(temporal);
                        }
                        encontrada = destino;
                        break;
                    }
                }
                catch (Exception ex) { ErrorLogger.LogException("Encofra", nameof(MaterialesEncofrado) + ".Textura " + archivo, ex); }
            // Null results are cached too, but the check above ignores null entries, so the
            // extraction is tried again on every call until it succeeds.
            _texturas[archivo] = encontrada;
            return encontrada;
        }
    }
}
