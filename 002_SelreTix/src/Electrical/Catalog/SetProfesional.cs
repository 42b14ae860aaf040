/*
 * Points Revit at the add-in's shared parameters file, writes a JSON backup of the parameter
 * entries, and models one shared parameter with its action, target categories and usage counts.
 * SharedParameterManager keeps no mutable state. Its file, group and backup locations are read on
 * every access from ProfessionalDefinitions and the string table. The backup folder lives under
 * the user's roaming application data. SharedParameterEntry turns its action and category list
 * into localized display text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using App.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using CompletenessCheck;
using SelreTix.Localization;
using Microsoft.Win32;

namespace Electrical.Catalog
{
    /// <summary>
    /// Aplicador del Set Profesional de parámetros compartidos.
    /// </summary>
    public static class SharedParameterManager
    {
        private const string MODULO = "SelreTix";

        /// <summary>Parámetros del Set.</summary>
        public static IReadOnlyList<ProfessionalDefinition> SetProfesional => ProfessionalDefinitions.Definiciones;
        private static string GrupoCompartido => StringTable.GetString7();
        private static string ArchivoCompartido => ProfessionalDefinitions.ArchivoCompartido;
        private static string CarpetaRespaldo => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.GetString66(), StringTable.CachedString445());

        /// <summary>
        /// Only two exact type strings map to Number and Currency. Any other value, including an
        /// empty one, becomes Text.
        /// </summary>
        private static ParameterType TipoRevit(string tipo) =>
            tipo == StringTable.CachedString476() ? ParameterType.Number
            : tipo == StringTable.CachedString477() ? ParameterType.Currency
            : ParameterType.Text;

        private static void ApuntarArchivoCompartido(Application app)
        {
            var ruta = ArchivoCompartido;
            // The folder must exist first, because WriteAllText does not create directories.
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            // An existing file is left untouched, so definitions already in it are kept. Only a
            // newly created file gets the initial content.
            if (!File.Exists(ruta)) File.WriteAllText(ruta, StringTable.GetString11());
            // The path is assigned last, so Revit is pointed at a file that already exists.
            app.SharedParametersFilename = ruta;
        }

        private static string Respaldar(Document doc, IList<SharedParameterEntry> elementos)
        {
            Directory.CreateDirectory(CarpetaRespaldo);
            // Characters not allowed in file names are removed by splitting on them and rejoining
            // the pieces with a separator string. A null title gets a fallback name.
            var nombre = string.Join(StringTable.CachedString478(), (doc.Title ?? StringTable.CachedString479()).Split(Path.GetInvalidFileNameChars()));
            // The file name uses local time, while the envelope below records UTC time.
            var ruta = Path.Combine(CarpetaRespaldo, string.Format(StringTable.CachedString480(), nombre, DateTime.Now));
            // Each entry becomes a row of plain strings and ints, with the action and each
            // category stored by their enum names. The document title and path go into the
            // envelope header.
            var respaldo = new BackupEnvelope<string, string, string, string, List<SharedParameterRow<string, string, string, string, string, string, List<string>, int, int>>>(
                StringTable.CachedString481(),
                DateTime.UtcNow.ToString(StringTable.CachedString482()), doc.Title, doc.PathName!,
                elementos.Select(e => new SharedParameterRow<string, string, string, string, string, string, List<string>, int, int>(
                    e.Nombre, e.Grupo, e.Tipo, e.Vinculacion, e.Guid, e.Accion.ToString(),
                    e.Categorias.Select(c => c.ToString()).ToList(),
                    e.ElementosAfectados, e.ConValor)).ToList());
            // An existing file at the same path is overwritten.
            File.WriteAllText(ruta, JsonSerializer.Serialize(respaldo, new JsonSerializerOptions { WriteIndented = true }));
            return ruta;
        }

        private static string DiametroCorto(string? guid)
        {
            // Null or empty input returns a fixed string-table value instead of failing.
            if (string.IsNullOrEmpty(guid)) return StringTable.GetString56();
            // Keeps the text after the last colon, then cuts at the first hyphen, so "a:b.c-d"
            // gives "b.c".
            var d = guid!.Split(':').Last().Split('-')[0];
            // If a dot remains, only the part after the last dot is kept, so "b.c" becomes "c".
            // Text without a dot is returned unchanged.
            return d.Contains('.') ? d.Split('.').Last() : d;
        }
    }

    /// <summary>
    /// Parámetro compartido del Set, su acción y las categorías donde se aplica.
    /// </summary>
    public sealed class SharedParameterEntry
    {
        /// <summary>Nombre del parámetro.</summary>
        public string Nombre { get; set; } = string.Empty;
        /// <summary>Grupo del archivo compartido.</summary>
        public string Grupo { get; set; } = string.Empty;
        /// <summary>Tipo de dato del parámetro.</summary>
        public string Tipo { get; set; } = string.Empty;
        /// <summary>Vinculación del parámetro.</summary>
        public string Vinculacion { get; set; } = string.Empty;
        /// <summary>Acción a realizar con el parámetro.</summary>
        public ParameterAction Accion { get; set; }
        /// <summary>Categorías donde se vincula.</summary>
        public List<BuiltInCategory> Categorias { get; } = new List<BuiltInCategory>();
        /// <summary>Elementos afectados en el proyecto.</summary>
        public int ElementosAfectados { get; set; }
        /// <summary>Elementos con valor asignado.</summary>
        public int ConValor { get; set; }
        /// <summary>Indica si el parámetro se aplica.</summary>
        public bool Aplicar { get; set; }
        /// <summary>GUID del parámetro compartido.</summary>
        public string Guid { get; set; } = string.Empty;

        /// <summary>Categorías en texto.</summary>
        public string CategoriasTexto => string.Join(StringTable.CachedString440(),
            Categorias.Select(c => c.ToString().Replace(StringTable.CachedString1449(), StringTable.GetString56())));

        /// <summary>Texto de la acción.</summary>
        public string AccionTexto
        {
            get
            {
                switch (Accion)
                {
                    case ParameterAction.Quitar:  return Lang.Get(StringTable.CachedString441());
                    case ParameterAction.Revisar: return Lang.Get(StringTable.CachedString442());
                    case ParameterAction.Agregar: return Lang.Get(StringTable.CachedString443());
                    // Any action other than the three named ones falls to this default text.
                    default:                      return Lang.Get(StringTable.CachedString444());
                }
            }
        }
    }
}
