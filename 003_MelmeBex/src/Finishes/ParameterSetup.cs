/*
 * Makes sure the finish parameters exist in a document before any finish work, once per document
 * per session. EnsureParameters builds the list of parameter definitions and hands it to
 * RevitParameterManager.CrearParametros, then remembers the document in a weak table only when
 * that call succeeds; ReleaseDocument removes the document so the next call runs the creation
 * again.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Cuantificacion;
using MelmeBex.Models.Cuantificacion;

namespace Finishes
{
    public static class ParameterSetup
    {
        // Documentos ya procesados en esta sesión.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            Document,
            object> _listos = new System.Runtime.CompilerServices.ConditionalWeakTable<
            Document,
            object>();

        /// <summary>
        /// Deja los parámetros del acabado listos en el documento.
        /// Idempotente por documento (compuerta de sesión).
        /// </summary>
        public static bool EnsureParameters(Document doc, UIApplication uiApp)
        {
            if (doc == null || uiApp == null)
                return false;
            // ConditionalWeakTable holds documents weakly, so a closed document can be collected
            // and leaves the table without a call to ReleaseDocument.
            if (_listos.TryGetValue(doc, out object _))
                return true;
            // This test comes after the cache check, so a document already prepared still returns
            // true when read-only; an unprepared read-only document returns false and nothing is
            // logged.
            if (doc.IsReadOnly)
                return false;
            try
            {
                MelmeBex.Helpers.Cuantificacion.RevitParameterManager manager = new MelmeBex.Helpers.Cuantificacion.RevitParameterManager(
                    doc,
                    uiApp,
                    new MelmeBex.Helpers.Cuantificacion.FileLogService()
                );
                Result<MelmeBex.Models.Cuantificacion.ParameterCreationResult> resultado = manager.CrearParametros(
                    ParameterSetup.BuildParameterConfigs()
                );
                // On failure nothing is cached, so the next call tries the whole creation again.
                if (!resultado.IsSuccess)
                {
                    FileLogger.LogWarning(
                        StringTable.LookupString6300() + resultado.Error,
                        StringTable.LookupString6301()
                    );
                    return false;
                }
                // Reached only on success; the stored object is just a marker, and only the key
                // matters.
                _listos.Add(doc, new object());
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from creation are logged and reported as false, the same as a failed
                // result, and are never thrown to the caller.
                FileLogger.LogException(ex, StringTable.LookupString6302(), StringTable.LookupString6301());
                return false;
            }
        }

        /// <summary>
        /// Fuerza re-ratificación en el próximo Acabados.
        /// </summary>
        public static void ReleaseDocument(Document doc)
        {
            if (doc != null)
                ParameterSetup._listos.Remove(doc);
        }

        private static List<MelmeBex.Models.Cuantificacion.ParametroConfig> BuildParameterConfigs()
        {
            List<MelmeBex.Models.Cuantificacion.ParametroConfig> configs =
                new List<MelmeBex.Models.Cuantificacion.ParametroConfig>();
            // Los tres parámetros de texto del acabado, de instancia, en cada categoría.
            int[] categorias = new int[] { -2000011, -2000032, -2000038, -2000151 };   // muro, piso, techo, modelo genérico
            foreach (int categoria in categorias) {
                configs.Add(CreateTextConfig(StringTable.GetString1237(), StringTable.LookupString6303(), categoria, StringTable.LookupString6304()));
                configs.Add(CreateTextConfig(StringTable.GetString1252(), StringTable.LookupString6305(), categoria, StringTable.LookupString6306()));
                configs.Add(CreateTextConfig(StringTable.GetString1253(), StringTable.LookupString6307(), categoria, StringTable.LookupString6308()));
            }
            // The length parameter goes only on the generic model category, making 13 entries in
            // all; SetHeightParameter looks it up by this name.
            configs.Add(
                new MelmeBex.Models.Cuantificacion.ParametroConfig
                {
                    Nombre = StringTable.LookupString6296(),
                    Guid = StringTable.LookupString6309(),
                    Descripcion =
                        StringTable.LookupString6310(),
                    TipoParametro =
                        MelmeBex.Models.Cuantificacion.ParametroType.Longitud,
                    BuiltInCategoryId = -2000151,
                    EsInstancia = true
                }
            );
            return configs;
        }

        private static MelmeBex.Models.Cuantificacion.ParametroConfig CreateTextConfig(
            string nombre,
            string guid,
            int categoriaId,
            string descripcion
        )
        {
            // Every text parameter is per instance, so each element carries its own value.
            return new MelmeBex.Models.Cuantificacion.ParametroConfig
            {
                Nombre = nombre,
                Guid = guid,
                Descripcion = descripcion,
                TipoParametro = MelmeBex.Models.Cuantificacion.ParametroType.Texto,
                BuiltInCategoryId = categoriaId,
                EsInstancia = true
            };
        }
    }
}
