/*
 * Makes sure the formwork data fields exist in a document before they are written. Asegurar builds
 * the definitions from Definiciones and asks RevitParameterManager to create them. It remembers
 * each document where creation succeeded, so later calls for that document return at once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Cuantificacion;
using MelmeBex.Models.Cuantificacion;
using Diagnostics2;

namespace MelmeBex.Helpers.EncofraModelado
{
    public static class EncofraModeladoParameters
    {
        /// <summary>
        /// A weak table keyed by Document: an entry marks the document as prepared without keeping
        /// it alive after it closes.
        /// </summary>
        private static readonly ConditionalWeakTable<Document, object> _listos = new();

        public static bool Asegurar(Document doc, UIApplication uiApp)
        {
            if (doc == null || uiApp == null) return false;
            // This is checked before IsReadOnly, so a document that was already prepared still
            // returns true after it becomes read-only.
            if (_listos.TryGetValue(doc, out _)) return true;
            if (doc.IsReadOnly) return false;

            try
            {
                var manager = new RevitParameterManager(doc, uiApp, new FileLogService());
                var creacion = manager.CrearParametros(Definiciones());
                // Failures are not recorded, so the next call tries creation again.
                if (!creacion.IsSuccess) return false;

                var res = creacion.Value!;
                // Any per-parameter error counts as failure, even when the call as a whole
                // succeeded.
                if (res.Errores > 0) return false;

                _listos.Add(doc, new object());
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoParameters.Asegurar", ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Each definition is bound to generic models, walls and floors. The categories are stored
        /// as ints for ParametroConfig.BuiltInCategoryId.
        /// </summary>
        private static readonly int[] CATEGORIAS =
        {
            (int)BuiltInCategory.OST_GenericModel,
            (int)BuiltInCategory.OST_Walls,
            (int)BuiltInCategory.OST_Floors
        };

        /// <summary>
        /// Returns one instance-parameter config for each definition and category pair, so eight
        /// definitions over three categories give 24 entries. Each definition keeps the same GUID
        /// in every category.
        /// </summary>
        private static List<ParametroConfig> Definiciones()
        {
            (string Nombre, string Guid, string Descripcion, ParametroType Tipo)[] catalogo =
            {
                (EncofraModeladoSchema.P_ENCOFRADO,    "2C6F1B84-93A5-4E71-9C08-4B5A6D1E7F30", "Elemento estructural al que sirve este encofrado (COLUMNA, VIGA, LOSA…)", ParametroType.Texto),
                (EncofraModeladoSchema.P_AREA,         "7D19F4A2-0C63-4B8E-A15D-9F2E3C7B6081", "Area real de contacto del encofrado, ya descontados los recortes", ParametroType.Area),
                (EncofraModeladoSchema.P_ANFITRION,    "B4E82D07-51CA-4F39-8D62-3A0B7C9E5142", "Marca o tipo del elemento encofrado", ParametroType.Texto),
                (EncofraModeladoSchema.P_ANFITRION_ID, "F0A35C96-8B27-4D1A-B4E3-6C5D2F8A9013", "Id del elemento encofrado", ParametroType.Texto),
                (EncofraModeladoSchema.P_CARA,         "51B7E3D8-A249-4C60-95F1-7E8B0D4A2C63", "Cara encofrada (LATERAL, FONDO)", ParametroType.Texto),
                (EncofraModeladoSchema.P_NIVEL,        "9C4D6A15-3E70-42BF-8A19-05B7C6E3D284", "Nivel del elemento encofrado", ParametroType.Texto),
                (EncofraModeladoSchema.P_VINCULO,      "6E2A9B40-7D15-4C83-B0F6-1A4C8D5E39B7", "Vinculo de Revit del que procede el elemento encofrado", ParametroType.Texto),
                (EncofraModeladoSchema.P_VOLUMEN,      "3E8C7A21-5B94-4D06-9F1B-C2A74E5D8F16", "Volumen del panel cuando se selló su área; Recargar escala el área con él", ParametroType.Volumen)
            };

            var lista = new List<ParametroConfig>();
            foreach (var def in catalogo)
            {
                foreach (var bic in CATEGORIAS)
                    lista.Add(new ParametroConfig
                    {
                        Nombre = def.Nombre,
                        Guid = def.Guid,
                        Descripcion = def.Descripcion,
                        TipoParametro = def.Tipo,
                        BuiltInCategoryId = bic,
                        EsInstancia = true
                    });
            }
            return lista;
        }
    }
}
