/*
 * Stores per-document panel state as text files in a folder derived from the document, and
 * converts element selections to saved keys and back. The constructor resolves and creates the
 * folder once. ListKeys, Load, Save and DeleteFile then map each name to a file inside that folder
 * through RutaEstado. GetUniqueIds turns ElementIds into keys that pair each element's UniqueId
 * with its numeric id, and ResolveStoredElements reverses this, trying the UniqueId first and the
 * number second. Every file or lookup failure is logged and swallowed, so callers get empty
 * results or null instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Annotations;
using App.BrickEdges;
using App.Resources;
using ViewTemplateDefaults;

namespace DocumentCache
{
    /// <summary>
    /// Almacén del estado persistente del panel “Plano”, que vive FUERA del modelo Revit:
    /// un archivo por clave dentro de una carpeta propia de cada documento, en
    /// ApplicationData del usuario.
    /// </summary>
    public sealed class DocumentFileStore : IMemorySlotStore
    {
        /// <summary>
        /// Resolved once in the constructor, and every key operation works within this folder.
        /// </summary>
        private readonly string _carpeta;

        public DocumentFileStore(Autodesk.Revit.DB.Document activeDocument)
        {
            // Computing the path also creates the folder, so later writes need no existence check.
            _carpeta = GetStoreFolder(activeDocument);
        }

        /// <summary>Carpeta de estado del panel en ApplicationData del usuario.</summary>
        public static string GetStoreFolder(Autodesk.Revit.DB.Document activeDocument)
        {
            string raiz = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.DecodedString202(), StringTable.CachedText7977());
            // Un directorio distinto por documento: clave a partir de la ruta o, sin ella, del título.
            string origen = activeDocument == null ? StringTable.CachedText7978() : (string.IsNullOrEmpty(activeDocument.PathName) ? activeDocument.Title : activeDocument.PathName);
            // Lowercasing before hashing sends two paths that differ only in letter case to the
            // same folder. An unsaved document with an empty path falls back to its title, and a
            // null document uses a fixed text.
            string hash = HashUtil.ToHexString(HashUtil.ComputeSha256(Encoding.UTF8.GetBytes((origen ?? string.Empty).ToLowerInvariant())));
            // Only the first 16 characters of the hex digest name the folder, which keeps the path
            // short.
            string carpeta = System.IO.Path.Combine(raiz, hash.Substring(0, 16));
            // CreateDirectory does nothing when the folder already exists, so repeated calls for
            // the same document are harmless.
            System.IO.Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        /// <summary>
        /// Every operation builds its file path here, so save, load and delete always normalize a
        /// name the same way.
        /// </summary>
        private string RutaEstado(string nombre) => System.IO.Path.Combine(_carpeta, SlotNaming.NormalizeName(nombre) + StringTable.DecodedString167());

        /// <summary>Claves de los estados persistidos.</summary>
        public System.Collections.Generic.IEnumerable<string> ListKeys()
        {
            try
            {
                // ToList runs inside the try, so errors raised while enumerating are caught too.
                // Keys come from the stored file names, so they reflect the normalized name rather
                // than exactly what Save was given.
                return System.IO.Directory.EnumerateFiles(_carpeta, StringTable.CachedText7979())
                    .Select(System.IO.Path.GetFileNameWithoutExtension)
                    .Where(n => !string.IsNullOrEmpty(n)).ToList();
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetString552(), StringTable.CachedText7980(), ex);
                return Array.Empty<string>();
            }
        }

        public string? Load(string nombre)
        {
            try
            {
                string ruta = RutaEstado(nombre);
                // A missing file and a read failure both yield null, so callers can't tell them
                // apart.
                return System.IO.File.Exists(ruta) ? System.IO.File.ReadAllText(ruta, Encoding.UTF8) : null;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetString552(), StringTable.CachedText7981(), ex);
                return null;
            }
        }

        public void Save(string nombre, string contenido)
        {
            // Overwrites any existing state for the key, and null content is stored as an empty
            // file.
            try { System.IO.File.WriteAllText(RutaEstado(nombre), contenido ?? string.Empty, Encoding.UTF8); }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetString552(), StringTable.CachedText7982(), ex);
            }
        }

        public void DeleteFile(string nombre)
        {
            try
            {
                string ruta = RutaEstado(nombre);
                // Deleting a key that has no file is a silent no-op.
                if (System.IO.File.Exists(ruta)) System.IO.File.Delete(ruta);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetString552(), StringTable.CachedText7983(), ex);
            }
        }

        /// <summary>Tokens estables de sellos (por documento).</summary>
        public static List<string> GetUniqueIds(Autodesk.Revit.DB.Document doc, IEnumerable<Autodesk.Revit.DB.ElementId> ids)
        {
            var salida = new List<string>();
            // Output keeps input order, but ids with no element in the document are skipped, so
            // the list may be shorter than the input.
            if (doc == null || ids == null) return salida;
            foreach (Autodesk.Revit.DB.ElementId id in ids)
            {
                Autodesk.Revit.DB.Element? el = doc.GetElement(id);
                if (el == null) continue;
                string unico;
                // If UniqueId can't be read, an empty string is stored and the key relies on the
                // numeric id alone.
                try { unico = el.UniqueId ?? string.Empty; }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.GetString552(), StringTable.CachedText7984(), ex); unico = string.Empty; }
                salida.Add(SlotNaming.BuildKey(unico, ElementIdConverter.ToLong(id)));
            }
            return salida;
        }

        /// <summary>Resuelve tokens estables a ElementId actuales. Los tokens sin resolver
        /// se cuentan como no localizados.</summary>
        public static List<Autodesk.Revit.DB.ElementId> ResolveStoredElements(Autodesk.Revit.DB.Document doc, Snapshot estado, out int noLocalizados)
        {
            // The counter is set first so callers get zero even on the early return.
            noLocalizados = 0;
            var salida = new List<Autodesk.Revit.DB.ElementId>();
            if (doc == null || estado == null) return salida;
            foreach (string token in estado.Sellos)
            {
                string unico; long enteroGuardado;
                // Tokens that can't be parsed count as not located.
                if (!SlotNaming.ParseKey(token, out unico, out enteroGuardado))
                {
                    noLocalizados++;
                    continue;
                }
                Autodesk.Revit.DB.Element? el = null;
                // The UniqueId lookup comes first. The stored number is a fallback, tried only if
                // that lookup finds nothing and the number is nonzero.
                if (unico.Length > 0)
                {
                    try { el = doc.GetElement(unico); }
                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.GetString552(), StringTable.CachedText7985(), ex); }
                }
                if (el == null && enteroGuardado != 0)
                {
                    try { el = doc.GetElement(ElementIdConverter.ToElementId(enteroGuardado)); }
                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.GetString552(), StringTable.CachedText7985(), ex); }
                }
                // Example: three tokens, where one is unparsable, one is found by UniqueId, and
                // one has no matching UniqueId and a stored number of 0. The result is a list of
                // one ElementId and noLocalizados = 2.
                if (el != null) salida.Add(el.Id); else noLocalizados++;
            }
            return salida;
        }
    }
}
