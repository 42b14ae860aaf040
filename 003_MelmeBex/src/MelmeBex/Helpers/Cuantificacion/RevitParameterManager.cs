using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Annotations;
using Diagnostics2;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Crea los parámetros compartidos (vía ExternalDefinition) y los vincula a las
    /// categorías requeridas, dentro de su propia transacción.
    /// </summary>
    public class RevitParameterManager : IParameterManager
    {
        private readonly Document _doc;
        private readonly Application _app;
        private readonly ILogService _logger;

        public RevitParameterManager(Document doc, UIApplication uiApp, ILogService logger)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _app = uiApp?.Application ?? throw new ArgumentNullException(nameof(uiApp));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public Result<ParameterCreationResult> CrearParametros(List<ParametroConfig> parametros)
        {
            if (parametros == null || parametros.Count == 0)
                return Result<ParameterCreationResult>.Success(
                    new ParameterCreationResult { Mensajes = { "No hay parametros para crear." } });

            var r = new ParameterCreationResult();
            string originalSharedParamFile = string.Empty;
            bool sharedParamFileSwitched = false;

            try
            {
                // 1a. Guardar ruta original de parámetros compartidos en try-catch
                try
                {
                    originalSharedParamFile = _app.SharedParametersFilename ?? string.Empty;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Cuantificacion", "RevitParameterManager.CrearParametros", ex);
                }

                // 1b. VALIDAR AL INICIO: Asegurar que el archivo de parámetros compartidos existe
                string sharedParamFile = EnsureSharedParameterFile();
                if (string.IsNullOrEmpty(sharedParamFile))
                {
                    return Result<ParameterCreationResult>.Failure("No se pudo preparar el archivo de parametros compartidos.");
                }

                _app.SharedParametersFilename = sharedParamFile;
                sharedParamFileSwitched = true;

                var sharedParamFile2 = _app.OpenSharedParameterFile();
                if (sharedParamFile2 == null)
                {
                    return Result<ParameterCreationResult>.Failure("No se pudo abrir el archivo de parametros compartidos.");
                }

                // Usar/crear el grupo propio de Cuantificación
                var group = sharedParamFile2.Groups["EVVILIN_Cuantificacion"]
                         ?? sharedParamFile2.Groups.Create("EVVILIN_Cuantificacion");

                // ForgeTypeId explícito del grupo de parámetros
                var groupType = GroupTypeId.Data;

                // Parámetros únicos por nombre (varias categorías comparten uno).
                var unicos = parametros
                    .Where(p => !string.IsNullOrWhiteSpace(p.Nombre))
                    .GroupBy(p => p.Nombre, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                using (var tx = new Transaction(_doc, "EVVILIN — Parametros de Cuantificacion"))
                {
                    tx.Start();

                    try
                    {
                        foreach (var grupo in unicos)
                        {
                            // Tomar cualquiera de las definiciones del grupo: son idénticas salvo CategoryId.
                            var representativo = grupo.First();

                            try
                            {
                                var definition = GetOrCreateDefinition(group, representativo);
                                if (definition == null)
                                {
                                    r.Errores++;
                                    r.Mensajes.Add($"No se pudo crear la definicion de '{grupo.Key}'.");
                                    continue;
                                }

                                // Construir el set de categorías de TODAS las pedidas.
                                var categorySet = _app.Create.NewCategorySet();
                                int categoriasValidas = 0;

                                foreach (var p in grupo)
                                {
                                    var category = ResolverCategoria(p.BuiltInCategoryId);

                                    if (category == null)
                                    {
                                        continue;
                                    }
                                    if (!category.AllowsBoundParameters)
                                    {
                                        continue;
                                    }

                                    categorySet.Insert(category);
                                    categoriasValidas++;
                                }

                                if (categoriasValidas == 0)
                                {
                                    r.Errores++;
                                    r.Mensajes.Add($"'{grupo.Key}': ninguna categoria valida en este modelo.");
                                    continue;
                                }

                                Binding binding = grupo.First().EsInstancia
                                    ? (Binding)_app.Create.NewInstanceBinding(categorySet)
                                    : (Binding)_app.Create.NewTypeBinding(categorySet);

                                var existingBinding = _doc.ParameterBindings[definition];

                                if (existingBinding == null)
                                {
                                    if (_doc.ParameterBindings.Insert(definition, binding, groupType))
                                    {
                                        r.Creados++;
                                        r.Mensajes.Add($"'{grupo.Key}' → creado en {categoriasValidas} categorias.");
                                    }
                                    else
                                    {
                                        r.Errores++;
                                        r.Mensajes.Add($"'{grupo.Key}': Revit rechazo el vinculo.");
                                    }
                                }
                                else
                                {
                                    // Ampliar el vínculo existente con las categorías nuevas,
                                    // conservando las que ya tenía.
                                    if (existingBinding is ElementBinding elementBinding)
                                    {
                                        foreach (Category c in elementBinding.Categories)
                                        {
                                            try { categorySet.Insert(c); }
                                                catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "RevitParameterManager.CrearParametros", ex); }
                                        }
                                    }

                                    Binding mergedBinding = grupo.First().EsInstancia
                                        ? (Binding)_app.Create.NewInstanceBinding(categorySet)
                                        : (Binding)_app.Create.NewTypeBinding(categorySet);

                                    _doc.ParameterBindings.ReInsert(definition, mergedBinding, groupType);
                                    r.Existentes++;
                                    r.Mensajes.Add($"'{grupo.Key}' → actualizado ({categoriasValidas} categorias).");
                                }
                            }
                            catch (Exception ex)
                            {
                                r.Errores++;
                                r.Mensajes.Add($"Error en '{grupo.Key}': {ex.Message}");
                                _logger.Error($"Error al crear el parametro '{grupo.Key}'", ex);
                            }
                        }

                        tx.Commit();
                    }
                    catch
                    {
                        if (tx.HasStarted())
                            tx.RollBack();
                        throw;
                    }
                }

                _logger.Info($"Parametros: {r.Creados} creados, {r.Existentes} actualizados, {r.Errores} errores.");
                return Result<ParameterCreationResult>.Success(r);
            }
            catch (Exception ex)
            {
                _logger.Error("Error general al crear parametros compartidos", ex);
                return Result<ParameterCreationResult>.Failure($"Error general: {ex.Message}");
            }
            finally
            {
                if (sharedParamFileSwitched)
                {
                    try
                    {
                        _app.SharedParametersFilename = originalSharedParamFile;
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"No se pudo restaurar el archivo de parametros original: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// True si alguna (nombre, categoría) pedida todavía no está vinculada.
        /// Revisa CATEGORÍA por categoría, no solo el nombre.
        /// </summary>
        public bool FaltanVinculos(List<ParametroConfig> parametros)
        {
            try
            {
                // Agrupar por Name: un mismo parámetro puede estar vinculado a varias categorías.
                // HashSet<long> guarda el ElementId de 64 bits.
                var vinculados = new Dictionary<string, HashSet<long>>(StringComparer.OrdinalIgnoreCase);

                var iterator = _doc.ParameterBindings.ForwardIterator();
                iterator.Reset();
                while (iterator.MoveNext())
                {
                    var defn = iterator.Key;
                    if (defn == null || !(iterator.Current is ElementBinding binding)) continue;

                    var ids = new HashSet<long>();
                    foreach (Category c in binding.Categories) ids.Add(ModelExtensions.ElementIdToLong(c.Id));
                    vinculados[defn.Name] = ids;
                }

                foreach (var p in parametros ?? new List<ParametroConfig>())
                {
                    // 1) el nombre no existe en el proyecto
                    if (!vinculados.TryGetValue(p.Nombre, out var cats)) return true;

                    // 2) existe, pero no tiene SU categoría
                    var category = ResolverCategoria(p.BuiltInCategoryId);
                    if (category != null && category.AllowsBoundParameters && !cats.Contains(ModelExtensions.ElementIdToLong(category.Id)))
                        return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.Warning("No se pudieron revisar los parametros vinculados: " + ex.Message);
                return true; // ante la duda, creamos
            }
        }

        /// <summary>
        /// BuiltInCategory → Category, de forma segura: ignora IDs que no existen
        /// en esta versión de Revit (en lugar de abortar todo el lote).
        /// </summary>
        private Category ResolverCategoria(int builtInCategoryId)
        {
            try
            {
                // Sin Enum.IsDefined: ante un ID desconocido se devuelve null.
                return _doc.Settings.Categories.get_Item((BuiltInCategory)builtInCategoryId);
            }
            catch
            {
                return null;
            }
        }

        /* ── Archivo de parámetros compartidos ───────────────────────────── */

        /// <summary>
        /// Devuelve la ruta del archivo de parámetros compartidos, creándolo (vacío
        /// pero válido) si falta o está vacío.
        /// </summary>
        private string EnsureSharedParameterFile()
        {
            string file = Constants.SHARED_PARAM_FILE;

            try
            {
                if (!System.IO.Directory.Exists(Constants.SETTINGS_DIR))
                    System.IO.Directory.CreateDirectory(Constants.SETTINGS_DIR);

                bool faltaONvacio = !System.IO.File.Exists(file) || new System.IO.FileInfo(file).Length == 0;

                if (faltaONvacio)
                {
                    // Cabecera estándar exigida por la API de Revit.
                    System.IO.File.WriteAllText(file,
                        "# This is a Revit shared parameter file.\r\n" +
                        "# Do not edit manually.\r\n" +
                        "*META\tVERSION\tMINVERSION\r\n" +
                        "META\t2\t1\r\n" +
                        "*GROUP\tID\tNAME\r\n" +
                        "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n",
                        new System.Text.UTF8Encoding(false));

                    _logger.Info($"Archivo de parametros compartidos creado: {file}");
                }

                return file;
            }
            catch (Exception ex)
            {
                _logger.Error("No se pudo preparar el archivo de parametros compartidos", ex);
                return null;
            }
        }

        private ExternalDefinition GetOrCreateDefinition(DefinitionGroup group, ParametroConfig param)
        {
            try
            {
                if (group.Definitions[param.Nombre] is ExternalDefinition existing)
                    return existing;

                // Crear la definición con ExternalDefinitionCreationOptions.
                var options = new ExternalDefinitionCreationOptions(param.Nombre, MapToForgeTypeId(param.TipoParametro))
                {
                    Visible = true,
                    UserModifiable = true,
                    Description = string.IsNullOrEmpty(param.Descripcion) ? $"EVVILIN — {param.Nombre}" : param.Descripcion,
                };

                if (param.TieneGuid)
                    options.GUID = new Guid(param.Guid);

                return group.Definitions.Create(options) as ExternalDefinition;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error al obtener/crear la definicion de '{param.Nombre}'", ex);
                return null;
            }
        }

        private static ForgeTypeId MapToForgeTypeId(ParametroType tipo)
        {
            switch (tipo)
            {
                case ParametroType.Texto:    return SpecTypeId.String.Text;
                case ParametroType.Entero:   return SpecTypeId.Int.Integer;
                case ParametroType.Decimal:  return SpecTypeId.Number;
                case ParametroType.Longitud: return SpecTypeId.Length;
                case ParametroType.Area:     return SpecTypeId.Area;
                case ParametroType.Volumen:  return SpecTypeId.Volume;
                case ParametroType.Masa:     return SpecTypeId.Mass;
                default:                     return SpecTypeId.String.Text;
            }
        }
    }
}
