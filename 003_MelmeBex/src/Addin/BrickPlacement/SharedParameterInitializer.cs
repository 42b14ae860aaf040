/*
 * Makes sure the LAD_* parameters that brick and hollow-slab block pieces carry (element, type,
 * slab mark, material and their length, width, height and volume) exist and are bound as
 * instance parameters to generic models, through the quantities' RevitParameterManager.
 * Callers: the brick layout, the smart brick wall view and the quantity take-off (before it
 * seals user blocks). A failure is thrown so each caller reports it in its own way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Cuantificacion;
using MelmeBex.Models.Cuantificacion;

namespace Addin.BrickPlacement
{
    public static class SharedParameterInitializer
    {
        /// <summary>OST_GenericModel: the category of the brick and block pieces.</summary>
        private const int GenericModels = -2000151;

        public static void EnsureParameters(Document doc, UIApplication uiApp)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            var manager = new RevitParameterManager(doc, uiApp, new FileLogService());
            var creacion = manager.CrearParametros(Definiciones());
            if (!creacion.IsSuccess) throw new InvalidOperationException(creacion.Error);
            if (creacion.Value != null && creacion.Value.Errores > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, creacion.Value.Mensajes));
        }

        private static List<ParametroConfig> Definiciones() => new List<ParametroConfig>
        {
            Def("LAD_ELEMENTO", "Elemento de la pieza (ladrillo, aligerante, dado)"),
            Def("LAD_TIPO", "Tipo de la pieza"),
            Def("LAD_LOSA", "Marca de la losa que la contiene"),
            Def("LAD_MATERIAL", "Material de la pieza"),
            Def("LAD_LARGO", "Largo de la pieza", ParametroType.Longitud),
            Def("LAD_ANCHO", "Ancho de la pieza", ParametroType.Longitud),
            Def("LAD_ALTURA", "Alto de la pieza", ParametroType.Longitud),
            Def("LAD_VOLUMEN", "Volumen de la pieza", ParametroType.Volumen),
        };

        private static ParametroConfig Def(string nombre, string descripcion, ParametroType tipo = ParametroType.Texto) =>
            new ParametroConfig { Nombre = nombre, Descripcion = descripcion, TipoParametro = tipo, BuiltInCategoryId = GenericModels, EsInstancia = true };
    }
}
