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

        /// <summary>Categorías MEP que se revisan y donde se vincula el Set.</summary>
        public static readonly BuiltInCategory[] Categorias =
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_CableTray, BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_Sprinklers
        };

        /// <summary>
        /// Los cambios que pide el alcance: cada parámetro de proyecto vinculado a categorías MEP
        /// que no es del Set se quita si ningún elemento del alcance tiene valor en él, o se revisa
        /// si alguno lo tiene (y llega desmarcado); cada parámetro del Set que falta se agrega.
        /// </summary>
        public static List<SharedParameterEntry> Analizar(Document doc, IList<Element> elementos)
        {
            var cambios = new List<SharedParameterEntry>();
            var presentes = new HashSet<string>();
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
            {
                if (!(it.Current is ElementBinding vinculo)) continue;
                List<BuiltInCategory> mep = vinculo.Categories.Select(c => (BuiltInCategory)c.Id.IntegerValue).Where(Categorias.Contains).ToList();
                if (mep.Count == 0) continue;
                string nombre = it.Key.Name;
                if (SetProfesional.Any(d => d.Nombre == nombre)) { presentes.Add(nombre); continue; }
                List<Element> afectados = (elementos ?? new List<Element>()).Where(e => e.Category != null && mep.Contains((BuiltInCategory)e.Category.Id.IntegerValue)).ToList();
                int conValor = afectados.Count(e => !string.IsNullOrEmpty(e.LookupParameter(nombre)?.AsValueString()));
                var cambio = new SharedParameterEntry
                {
                    Nombre = nombre,
                    Vinculacion = Lang.Get(vinculo is InstanceBinding ? "Est_Instancia" : "Est_Tipo"),
                    Accion = conValor > 0 ? ParameterAction.Revisar : ParameterAction.Quitar,
                    ElementosAfectados = afectados.Count,
                    ConValor = conValor,
                    Guid = (it.Key as ExternalDefinition)?.GUID.ToString() ?? string.Empty
                };
                cambio.Aplicar = cambio.Accion == ParameterAction.Quitar;
                cambio.Categorias.AddRange(mep);
                cambios.Add(cambio);
            }
            foreach (ProfessionalDefinition d in SetProfesional.Where(d => !presentes.Contains(d.Nombre)))
            {
                var cambio = new SharedParameterEntry { Nombre = d.Nombre, Grupo = d.Grupo, Tipo = d.Tipo, Guid = d.Guid, Vinculacion = Lang.Get("Est_Instancia"), Accion = ParameterAction.Agregar, Aplicar = true };
                cambio.Categorias.AddRange(Categorias);
                cambios.Add(cambio);
            }
            return cambios;
        }

        /// <summary>
        /// Aplica los cambios marcados: guarda antes el respaldo JSON (si falla, lanza y no se toca
        /// nada), desvincula los que se quitan y vincula a las categorías MEP los del Set que se
        /// agregan, desde el archivo compartido de la suite, en un solo grupo de deshacer.
        /// </summary>
        public static (int Quitados, int Agregados, int Fallidos) Aplicar(Application app, Document doc, IList<SharedParameterEntry> marcados)
        {
            Respaldar(doc, marcados);
            int quitados = 0, agregados = 0, fallidos = 0;
            using (var grupo = new TransactionGroup(doc, Lang.Get("Est_TxGrupo")))
            {
                grupo.Start();
                using (var t = new Transaction(doc, Lang.Get("Est_TxQuitar")))
                {
                    t.Start();
                    foreach (SharedParameterEntry c in marcados.Where(c => c.Accion != ParameterAction.Agregar))
                    {
                        Definition def = Vinculada(doc, c.Nombre);
                        if (def != null && doc.ParameterBindings.Remove(def)) quitados++; else fallidos++;
                    }
                    t.Commit();
                }
                List<SharedParameterEntry> nuevos = marcados.Where(c => c.Accion == ParameterAction.Agregar).ToList();
                if (nuevos.Count > 0)
                {
                    ApuntarArchivoCompartido(app);
                    DefinitionFile archivo = app.OpenSharedParameterFile();
                    using (var t = new Transaction(doc, Lang.Get("Est_TxAgregar")))
                    {
                        t.Start();
                        DefinitionGroup grupoDef = archivo == null ? null : archivo.Groups[GrupoCompartido] ?? archivo.Groups.Create(GrupoCompartido);
                        foreach (SharedParameterEntry c in nuevos)
                        {
                            Definition def = grupoDef == null ? null : grupoDef.Definitions[c.Nombre] ?? grupoDef.Definitions.Create(new ExternalDefinitionCreationOptions(c.Nombre, TipoRevit(c.Tipo)));
                            CategorySet categorias = app.Create.NewCategorySet();
                            foreach (BuiltInCategory bic in c.Categorias) categorias.Insert(doc.Settings.Categories.get_Item(bic));
                            if (def != null && doc.ParameterBindings.Insert(def, app.Create.NewInstanceBinding(categorias))) agregados++; else fallidos++;
                        }
                        t.Commit();
                    }
                }
                grupo.Assimilate();
            }
            return (quitados, agregados, fallidos);
        }

        /// <summary>La definición vinculada en el proyecto con ese nombre; null si no hay.</summary>
        private static Definition Vinculada(Document doc, string nombre)
        {
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
                if (it.Key.Name == nombre) return it.Key;
            return null;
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
