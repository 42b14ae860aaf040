/*
 * Loads and saves the add-in settings from two stores: global preferences in a JSON file at
 * Constants.SETTINGS_FILE, and per-project fields as a JSON string in an extensible storage entity
 * on the document's Project Information element. Loading reads the global file first and then
 * overwrites the project fields from the model, so project data always comes from the open
 * document. Saving splits one AppSettings object, sending the global subset to the file and the
 * project subset to the model inside its own transaction. Read failures fall back to defaults and
 * write failures are logged, so neither public method throws.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using MelmeBex.Models.Cuantificacion;
using Newtonsoft.Json;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Implementación de <see cref="ISettingsRepository"/> que serializa
    /// las preferencias como JSON.
    /// Las preferencias persisten en dos lugares:
    /// (1) el archivo global settings.json en la carpeta
    /// de configuración del usuario para todos los proyectos, y
    /// (2) datos específicos del proyecto en el almacenamiento extensible de
    /// ProjectInfo del documento Revit.
    /// </summary>
    public class JsonSettingsRepository : ISettingsRepository
    {
        /// <summary>
        /// Datos de proyecto que se persisten dentro del documento Revit (no
        /// deben compartirse entre proyectos distintos). Se guardan en el
        /// almacenamiento extensible de <see cref="ProjectInfo"/> del documento.
        /// </summary>
        private sealed class DatosProyecto
        {
            /// <summary>
            /// Property names become the JSON keys stored in the model; a key missing from stored
            /// JSON loads as the empty-string initializer.
            /// </summary>
            public string ClienteNombre   { get; set; } = string.Empty;
            public string HojaNumero      { get; set; } = string.Empty;
            public string CodigoProyecto  { get; set; } = string.Empty;
            public string Partida         { get; set; } = string.Empty;
            public string PlantillaVista  { get; set; } = string.Empty;
            public string Ubicacion       { get; set; } = string.Empty;
            public string FaseProyecto    { get; set; } = string.Empty;
            public string RevisadoPor     { get; set; } = string.Empty;
            public string AprobadoPor     { get; set; } = string.Empty;
            public string Revision        { get; set; } = string.Empty;
            public string NormaMedicion   { get; set; } = string.Empty;
        }

        // GUID fijo único para el almacenamiento extensible del Metrados
        private static readonly Guid SchemaGuid = new Guid("7d3f21a4-6c58-4e19-b2d7-9f4a1c05e830");
        /// <summary>
        /// SchemaGuid is what lookup uses; reads and writes then fetch the field by FieldName, so
        /// it must match the field of the schema found under that GUID.
        /// </summary>
        private const string SchemaName   = "EvvilinCuantificacion";
        private const string FieldName    = "SettingsJson";

        private readonly ILogService _logger;
        private readonly Autodesk.Revit.DB.Document _doc;

        /// <summary>
        /// Inicializa el repositorio con el documento Revit y el servicio de log.
        /// </summary>
        /// <param name="doc">Documento Revit activo.</param>
        /// <param name="logger">Servicio de log para registrar errores.</param>
        public JsonSettingsRepository(Autodesk.Revit.DB.Document doc, ILogService logger)
        {
            // Both dependencies are required; a null fails here instead of later, during a load or
            // save.
            _doc    = doc    ?? throw new ArgumentNullException(nameof(doc));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc/>
        public AppSettings CargarSettings()
        {
            var settings = CargarGlobales();
            // Project values read from the model replace whatever the global file held for those
            // fields.
            AplicarDatosDeProyecto(settings);
            return settings;
        }

        /// <inheritdoc/>
        public void GuardarSettings(AppSettings settings)
        {
            // A null settings object is ignored, leaving both stores unchanged.
            if (settings == null) return;

            // The two writes are independent; a failed file write is logged and the model write
            // still runs.
            GuardarGlobales(settings);
            GuardarDatosDeProyecto(settings);
        }

        // ── Preferencias globales (settings.json en AppData) ─────────────

        /// <summary>Lee el archivo global de preferencias; si no existe o está corrupto devuelve los valores predeterminados.</summary>
        private AppSettings CargarGlobales()
        {
            try
            {
                if (!File.Exists(Constants.SETTINGS_FILE))
                    return new AppSettings();

                var json  = File.ReadAllText(Constants.SETTINGS_FILE);
                // Content that deserializes to null, such as the literal null, gets the same
                // defaults as a missing file.
                return JsonConvert.DeserializeObject<AppSettings>(json) ?? new AppSettings();
            }
            catch (JsonException jex)
            {
                // Un JSON corrupto se registra como advertencia y se usan los predeterminados.
                _logger.Warning($"settings.json corrupto, se usan valores por defecto: {jex.Message}");
                return new AppSettings();
            }
            catch (Exception ex)
            {
                // Errors other than malformed JSON, such as an unreadable file, are logged as
                // errors but still return defaults.
                _logger.Error("Error al cargar las preferencias globales.", ex);
                return new AppSettings();
            }
        }

        /// <summary>
        /// Escribe las preferencias globales en settings.json. Solo los campos
        /// que *no* son específicos del proyecto (prefijo, totales, resumen,
        /// empresa, logo, especialista).
        /// </summary>
        private void GuardarGlobales(AppSettings settings)
        {
            try
            {
                var cfg = System.IO.Path.GetDirectoryName(Constants.SETTINGS_FILE);
                if (!string.IsNullOrEmpty(cfg) && !Directory.Exists(cfg))
                    Directory.CreateDirectory(cfg);

                // Solo los campos globales (no específicos del proyecto)
                var global = new AppSettings
                {
                    Prefijo        = settings.Prefijo,
                    IncluirTotales = settings.IncluirTotales,
                    Resumen        = settings.Resumen,
                    EmpresaNombre  = settings.EmpresaNombre,
                    LogoPath       = settings.LogoPath,
                    Especialista   = settings.Especialista,
                };

                // Only the six global fields are copied, so the file never carries one project's
                // data into another.
                var json = JsonConvert.SerializeObject(global, Formatting.Indented);
                // The whole file is overwritten on each save, so keys not copied above are not
                // kept.
                File.WriteAllText(Constants.SETTINGS_FILE, json);
            }
            catch (Exception ex)
            {
                _logger.Error("Error al guardar las preferencias globales.", ex);
            }
        }

        // ── Datos específicos del proyecto (almacenamiento extensible) ───

        /// <summary>Lee los datos del proyecto del ProjectInfo del documento y los aplica al objeto de ajustes.</summary>
        private void AplicarDatosDeProyecto(AppSettings settings)
        {
            try
            {
                var schema = Schema.Lookup(SchemaGuid);
                // Without the schema or a valid entity there is nothing to apply, and the settings
                // keep their global-file values.
                if (schema == null) return;

                var storage = BuscarStorage(schema);
                if (storage == null) return;

                var entity = storage.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return;

                // The stored value is the serialized DatosProyecto; blank JSON leaves every
                // project field untouched.
                var json = entity.Get<string>(schema.GetField(FieldName));
                if (string.IsNullOrWhiteSpace(json)) return;

                var datos = JsonConvert.DeserializeObject<DatosProyecto>(json);
                if (datos == null) return;

                // Every project field is replaced, even with an empty string, so a value saved as
                // empty in the model hides any value from the global file.
                settings.ClienteNombre   = datos.ClienteNombre;
                settings.HojaNumero      = datos.HojaNumero;
                settings.CodigoProyecto  = datos.CodigoProyecto;
                settings.Partida         = datos.Partida;
                settings.PlantillaVista  = datos.PlantillaVista;
                settings.Ubicacion       = datos.Ubicacion;
                settings.FaseProyecto    = datos.FaseProyecto;
                settings.RevisadoPor     = datos.RevisadoPor;
                settings.AprobadoPor     = datos.AprobadoPor;
                settings.Revision        = datos.Revision;
                settings.NormaMedicion   = datos.NormaMedicion;
            }
            catch (Exception ex)
            {
                // A read failure is only a warning, and the caller still gets the global settings.
                _logger.Warning($"No se pudieron leer los datos de proyecto del modelo: {ex.Message}");
            }
        }

        /// <summary>
        /// Escribe los datos del proyecto en el almacenamiento extensible de ProjectInfo.
        /// Crea el esquema la primera vez y abre una transacción para grabar el JSON.
        /// </summary>
        private void GuardarDatosDeProyecto(AppSettings settings)
        {
            try
            {
                // The schema is built only when none with this GUID is found; if building it
                // fails, the project save is skipped.
                var schema = Schema.Lookup(SchemaGuid) ?? CrearSchema();
                if (schema == null) return;

                var datos = new DatosProyecto
                {
                    ClienteNombre   = settings.ClienteNombre,
                    HojaNumero      = settings.HojaNumero,
                    CodigoProyecto  = settings.CodigoProyecto,
                    Partida         = settings.Partida,
                    PlantillaVista  = settings.PlantillaVista,
                    Ubicacion       = settings.Ubicacion,
                    FaseProyecto    = settings.FaseProyecto,
                    RevisadoPor     = settings.RevisadoPor,
                    AprobadoPor     = settings.AprobadoPor,
                    Revision        = settings.Revision,
                    NormaMedicion   = settings.NormaMedicion,
                };

                // A fresh entity replaces the whole stored object, so all eleven fields are
                // rewritten on each save.
                var entity = new Entity(schema);
                entity.Set(schema.GetField(FieldName), JsonConvert.SerializeObject(datos));

                // SetEntity solo se persiste dentro de una transacción.
                var projectInfo = _doc.ProjectInformation;
                if (projectInfo == null) return;

                // If the document cannot be modified at this point, Start throws, and the outer
                // catch logs the error.
                using (var tx = new Transaction(_doc, "EVVILIN — Guardar datos de cuantificacion"))
                {
                    tx.Start();
                    try
                    {
                        projectInfo.SetEntity(entity);
                        tx.Commit();
                    }
                    catch
                    {
                        // On failure the change is rolled back before rethrowing, so no partial
                        // write is kept, and the outer catch logs the error.
                        if (tx.HasStarted()) tx.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("No se pudieron guardar los datos de proyecto en el modelo.", ex);
            }
        }

        // ── Helpers ──────────────────────────────────────────────────────

        /// <summary>
        /// Busca el almacenamiento extensible con los datos del proyecto
        /// en el ProjectInfo del documento; null si no lo contiene.
        /// </summary>
        private Element? BuscarStorage(Schema schema)
        {
            try
            {
                var projectInfo = _doc.ProjectInformation;
                if (projectInfo != null)
                {
                    // The Project Information element is returned only when it carries a valid
                    // entity of this schema; the caller then reads that entity from it again.
                    var e = projectInfo.GetEntity(schema);
                    if (e != null && e.IsValid()) return projectInfo;
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Cuantificacion", "JsonSettingsRepository.BuscarStorage", ex);
            }
            return null;
        }

        /// <summary>
        /// Crea el esquema de almacenamiento extensible la primera vez que se persiste
        /// la configuración.
        /// </summary>
        private Schema? CrearSchema()
        {
            try
            {
                var builder = new SchemaBuilder(SchemaGuid);
                builder.SetSchemaName(SchemaName);
                // Public access levels allow the entity to be read and written without a matching
                // vendor or add-in identity.
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.SetVendorId("EVVILIN");
                builder.AddSimpleField(FieldName, typeof(string));
                // Any failure while building the schema is logged and returns null, which makes
                // GuardarDatosDeProyecto skip the project write.
                return builder.Finish();
            }
            catch (Exception ex)
            {
                _logger.Error("No se pudo crear el esquema de almacenamiento.", ex);
                return null;
            }
        }
    }
}
