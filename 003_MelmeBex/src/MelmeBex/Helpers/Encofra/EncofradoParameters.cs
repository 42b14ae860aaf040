/*
 * Makes sure the document has the eleven DRAW_* shared instance parameters on Generic Model
 * elements, each with a fixed GUID, by passing the list built in Definiciones to
 * RevitParameterManager.CrearParametros. Asegurar records each document that finished with zero
 * errors in a weak table, so later calls in the same session return true at once. A read-only
 * document, a failed result or any exception returns false and records nothing, so the next call
 * tries again. Reiniciar removes a document from the table to force a fresh check.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Cuantificacion;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Crea por API los parámetros compartidos <c>DRAW_*</c> que exponen el encofrado en la tabla.
    /// Los crea <c>RevitParameterManager</c>.
    /// </summary>
    public static class EncofradoParameters
    {
        // ConditionalWeakTable: no mantiene vivo el Document de un documento ya cerrado.
        private static readonly ConditionalWeakTable<Document, object> _listos
            = new ConditionalWeakTable<Document, object>();
        /// <summary>
        /// Stored as an int because ParametroConfig.BuiltInCategoryId takes the raw category number
        /// rather than the enum.
        /// </summary>
        private static readonly int CAT_GENERIC_MODEL = (int)BuiltInCategory.OST_GenericModel;

        /// <summary>
        /// Garantiza los <c>DRAW_*</c> en el documento. Idempotente por documento y por sesión.
        /// Si el documento es de solo lectura no crea nada.
        /// </summary>
        /// <returns>true si los parámetros existen y pueden recibir el rendimiento.</returns>
        public static bool Asegurar(Document doc, UIApplication uiApp)
        {
            if (doc == null || uiApp == null) return false;
            // A cached document returns true without looking at its parameters again, so
            // parameters deleted later go unnoticed until Reiniciar is called.
            if (_listos.TryGetValue(doc, out _)) return true;
            if (doc.IsReadOnly)
            {
                EncofradoUtils.Log("EncofradoParameters",
                    "Documento de solo lectura — no se pueden crear los DRAW_*.", EncofradoUtils.LogLevel.Warning);
                return false;
            }

            try
            {
                // A new manager and log are built on every uncached call; nothing from them is
                // kept after this method returns.
                FileLogService log = new FileLogService();
                RevitParameterManager manager = new RevitParameterManager(doc, uiApp, log);

                // Definiciones returns a new list on each call, so the manager may add to or
                // change it freely.
                Result<ParameterCreationResult> creacion = manager.CrearParametros(Definiciones());
                if (!creacion.IsSuccess)
                {
                    EncofradoUtils.Log("EncofradoParameters",
                        "No se pudieron crear los DRAW_*: " + creacion.Error, EncofradoUtils.LogLevel.Error);
                    return false;
                }

                ParameterCreationResult r = creacion.Value;
                EncofradoUtils.Log("EncofradoParameters",
                    string.Format("DRAW_*: {0} creados, {1} existentes, {2} errores.",
                        r.Creados, r.Existentes, r.Errores),
                    EncofradoUtils.LogLevel.Info);

                // Even a partial failure leaves the document out of the cache, so the next call
                // tries to create all eleven parameters again.
                if (r.Errores > 0) return false;
                _listos.Add(doc, new object());
                return true;
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log("EncofradoParameters",
                    "Excepción creando los DRAW_*: " + ex.Message, EncofradoUtils.LogLevel.Error);
                return false;
            }
        }

        /// <summary>Olvida la caché para que el siguiente cálculo compruebe los parámetros de nuevo.</summary>
        public static void Reiniciar(Document doc)
        {
            // Removing a document that was never cached has no effect.
            if (doc != null) _listos.Remove(doc);
        }

        // ------------------------------------------------------------------ //
        // Definiciones
        // ------------------------------------------------------------------ //

        // GUIDs fijos: así escriben y leen un mismo parámetro todos los modelos.

        private static List<ParametroConfig> Definiciones()
        {
            // Every entry here needs a matching name constant in EncofradoSchema, and each GUID
            // must stay unchanged, because existing models identify the parameter by that GUID.
            return new List<ParametroConfig>
            {
                Texto(EncofradoSchema.P_ELEMENTO, "1F90CB15-34AC-44E6-B332-3FC3954418A2",
                    "Elemento estructural encofrado (COLUMNA, LOSA, ZAPATA…)"),
                Texto(EncofradoSchema.P_TIPO, "43095A12-AEDA-4643-B26A-E13B05C0424E",
                    "Pieza del encofrado (TABLON, PUNTAL, SOLERA…)"),
                Texto(EncofradoSchema.P_SUBTIPO, "8BC24E4F-B202-49B4-A01C-270478509BA0",
                    "Rol de la pieza dentro de su tipo (Fondo, Costado, Cuna_A…)"),
                Texto(EncofradoSchema.P_SECCION, "E67E18C1-2051-4256-A05F-61D8F226B020",
                    "Sección nominal de la pieza, en pulgadas"),
                Longitud(EncofradoSchema.P_ESPESOR, "7A23069B-D630-4FF2-B45D-0F3EE6E935E3",
                    "Menor dimensión de la sección"),
                Longitud(EncofradoSchema.P_ALTURA, "0F2DC1F2-5D6A-4C15-94DB-B3BC9A10E9C7",
                    "Dimensión intermedia de la sección"),
                Longitud(EncofradoSchema.P_LONGITUD, "0D233A7A-E412-486C-953F-C4F5CA72B305",
                    "Mayor dimensión de la pieza"),
                Volumen(EncofradoSchema.P_VOLUMEN, "22E044FD-8F51-4727-9C25-BE42D3D5FBC3",
                    "Volumen de madera/acero de la pieza"),
                Texto(EncofradoSchema.P_ANFITRION, "3C0E6A41-9D77-4B18-8E2C-5A1F0B7D9C63",
                    "Marca del elemento encofrado (C-1, Z-2, V-3…)"),
                Texto(EncofradoSchema.P_EJE, "5B7D2E90-14CA-4F36-A7B1-8E6C3D2A4F58",
                    "Ubicación en ejes del elemento encofrado (A-3)"),
                Area(EncofradoSchema.P_AREA_CONTACTO, "9E4A1C68-2B53-4D07-B6F9-7C8A5E3D1B24",
                    "Área de contacto con el hormigón (m²); solo la piel de contacto aporta")
            };
        }

        /// <summary>
        /// These four helpers differ only in the ParametroType they pass to Base.
        /// </summary>
        private static ParametroConfig Area(string nombre, string guid, string descripcion)
            => Base(nombre, guid, descripcion, ParametroType.Area);

        private static ParametroConfig Texto(string nombre, string guid, string descripcion)
            => Base(nombre, guid, descripcion, ParametroType.Texto);

        private static ParametroConfig Longitud(string nombre, string guid, string descripcion)
            => Base(nombre, guid, descripcion, ParametroType.Longitud);

        private static ParametroConfig Volumen(string nombre, string guid, string descripcion)
            => Base(nombre, guid, descripcion, ParametroType.Volumen);

        private static ParametroConfig Base(string nombre, string guid, string descripcion, ParametroType tipo)
        {
            // EsInstancia true makes each value belong to one piece, so every DirectShape can
            // carry its own dimensions, host mark and area.
            return new ParametroConfig
            {
                Nombre = nombre,
                Guid = guid,
                Descripcion = descripcion,
                TipoParametro = tipo,
                // Modelo genérico: es la categoría válida donde residen las piezas de encofrado.
                BuiltInCategoryId = CAT_GENERIC_MODEL,
                EsInstancia = true
            };
        }
    }
}
