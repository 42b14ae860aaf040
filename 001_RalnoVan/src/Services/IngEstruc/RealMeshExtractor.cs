/*
 * Holds a Revit document together with fixed settings for a mesh sent to the 3D viewer: a
 * feet-to-millimetre factor, a cap on emitted triangles, and a table of model categories, each
 * with a display name and a hex colour. The constructor only stores the document, and nothing else
 * is computed here.
 */
using System.Security.Cryptography;
using Autodesk.Revit.DB;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// Extraccion de la mesh del modelo Revit hacia gltf para el visor 3D.
    /// </summary>
    public sealed class RealMeshExtractor
    {
        private readonly Document _doc;
        /// <summary>
        /// Revit keeps lengths in feet, so multiplying by 304.8 gives millimetres: 10 ft becomes
        /// 3048 mm.
        /// </summary>
        private const double FT_TO_MM = 304.8;

        /// <summary>
        /// Tope de triangulos emitidos en el gltf para el visor 3D.
        /// </summary>
        private const int MaxTriangles = 1200000;

        // Categorias de objetos (no vistas) que aportan geometria solida real.
        private static readonly (BuiltInCategory bic, string nombre, string color)[] Cats =
        {
            (BuiltInCategory.OST_StructuralFoundation, "Cimentación",  "#8f959e"),
            (BuiltInCategory.OST_Walls,                "Muros",        "#cbc6ba"),
            (BuiltInCategory.OST_Floors,               "Losas",        "#b6bcc6"),
            (BuiltInCategory.OST_StructuralColumns,    "Columnas",     "#b8bcc4"),
            (BuiltInCategory.OST_Columns,              "Columnas arq.","#b8bcc4"),
            (BuiltInCategory.OST_StructuralFraming,    "Vigas",        "#a9afb8"),
            (BuiltInCategory.OST_Roofs,                "Techos",       "#9a8f80"),
            (BuiltInCategory.OST_Stairs,               "Escaleras",    "#b0b6bf"),
            (BuiltInCategory.OST_Ceilings,             "Cielos rasos", "#d2d6dc"),
            (BuiltInCategory.OST_GenericModel,         "Genérico",     "#b0b4bb"),
        };

        public RealMeshExtractor(Document doc) => _doc = doc;
    }
}
