/*
 * Central table of fixed names, thresholds and category mappings for formwork: parameter names,
 * per-category colours, materials and Revit categories, and face keys. The key, work-item,
 * sequence and face-eligibility rules are forwarded to ReglasEncofra, so callers have one entry
 * point.
 */
using Autodesk.Revit.DB;
using MelmeBex.Models.EncofraModelado;

namespace MelmeBex.Helpers.EncofraModelado
{
    public static class EncofraModeladoSchema
    {
        public const string APP_ID = "EVVILIN.ENCOFRA";

        /// <summary>
        /// These parameter names are used both when the shared parameters are created and when they
        /// are read or written. A rename here changes the field name in documents prepared
        /// afterwards.
        /// </summary>
        public const string P_ENCOFRADO = "TELVIVIO_ENCOFRADO";
        public const string P_AREA = "TELVIVIO_ENC_AREA";
        public const string P_ANFITRION = "TELVIVIO_ENC_ANFITRION";
        public const string P_ANFITRION_ID = "TELVIVIO_ENC_ANFITRION_ID";
        public const string P_CARA = "TELVIVIO_ENC_CARA";
        public const string P_NIVEL = "TELVIVIO_ENC_NIVEL";
        public const string P_VINCULO = "TELVIVIO_ENC_VINCULO";
        public const string P_VOLUMEN = "TELVIVIO_ENC_VOLUMEN";

        public const double ESPESOR_GENERICO_M = 0.02;

        public const double AREA_MINIMA_M2 = 0.005;
        public const double COS_TAPA = 0.94;
        public const double UMBRAL_CARA = 0.5;
        public const double COS_VERTICAL = 0.15;
        public const double COS_HORIZONTAL = 0.99999;

        public static string Clave(EncofraCategoria categoria) => ReglasEncofra.Clave(categoria);
        /// <summary>
        /// Fondo maps to FONDO and Superior to SUPERIOR. Every other face kind, including any added
        /// later, is written as LATERAL.
        /// </summary>
        public static string ClaveCara(EncofraTipoCara cara)
            => cara switch { EncofraTipoCara.Fondo => "FONDO", EncofraTipoCara.Superior => "SUPERIOR", _ => "LATERAL" };

        /// <summary>
        /// Each category has a fixed RGB colour. Any category not listed falls back to the last
        /// entry.
        /// </summary>
        public static Color ColorDe(EncofraCategoria categoria) => categoria switch
        {
            EncofraCategoria.Columnas => new Color(224, 123, 57),
            EncofraCategoria.Vigas => new Color(58, 123, 213),
            EncofraCategoria.Suelos => new Color(47, 163, 107),
            EncofraCategoria.Muros => new Color(160, 95, 196),
            EncofraCategoria.Fundaciones => new Color(192, 57, 43),
            EncofraCategoria.Escaleras => new Color(224, 185, 58),
            _ => new Color(142, 142, 147)
        };

        /// <summary>
        /// The material name is TELVIVIO_ENCOFRADO_ followed by the category key from ReglasEncofra, so
        /// the name changes if that key changes.
        /// </summary>
        public static string NombreMaterial(EncofraCategoria categoria) => "TELVIVIO_ENCOFRADO_" + Clave(categoria);

        /// <summary>
        /// Columnas and Escaleras span several Revit categories. Unlisted categories fall back to
        /// generic models.
        /// </summary>
        public static BuiltInCategory[] CategoriasRevit(EncofraCategoria categoria) => categoria switch
        {
            EncofraCategoria.Columnas => new[] { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns },
            EncofraCategoria.Vigas => new[] { BuiltInCategory.OST_StructuralFraming },
            EncofraCategoria.Suelos => new[] { BuiltInCategory.OST_Floors },
            EncofraCategoria.Muros => new[] { BuiltInCategory.OST_Walls },
            EncofraCategoria.Fundaciones => new[] { BuiltInCategory.OST_StructuralFoundation },
            EncofraCategoria.Escaleras => new[] { BuiltInCategory.OST_Stairs, BuiltInCategory.OST_StairsRuns, BuiltInCategory.OST_StairsLandings },
            _ => new[] { BuiltInCategory.OST_GenericModel }
        };

        /// <summary>
        /// This is the reverse of CategoriasRevit for the listed categories. Generic models and any
        /// other category give null, so the generic fallback does not round-trip.
        /// </summary>
        public static EncofraCategoria? DesdeRevit(BuiltInCategory bic) => bic switch
        {
            BuiltInCategory.OST_StructuralColumns => EncofraCategoria.Columnas,
            BuiltInCategory.OST_Columns => EncofraCategoria.Columnas,
            BuiltInCategory.OST_StructuralFraming => EncofraCategoria.Vigas,
            BuiltInCategory.OST_Floors => EncofraCategoria.Suelos,
            BuiltInCategory.OST_Walls => EncofraCategoria.Muros,
            BuiltInCategory.OST_StructuralFoundation => EncofraCategoria.Fundaciones,
            BuiltInCategory.OST_Stairs => EncofraCategoria.Escaleras,
            BuiltInCategory.OST_StairsRuns => EncofraCategoria.Escaleras,
            BuiltInCategory.OST_StairsLandings => EncofraCategoria.Escaleras,
            _ => null
        };

        /// <summary>
        /// Returns true only for Vigas, Suelos and Escaleras; every other category returns false.
        /// </summary>
        public static bool UsaTipoSuelo(EncofraCategoria categoria) => categoria switch
        {
            EncofraCategoria.Vigas => true,
            EncofraCategoria.Suelos => true,
            EncofraCategoria.Escaleras => true,
            _ => false
        };

        public static string PartidaCodigo(EncofraCategoria categoria) => ReglasEncofra.PartidaCodigo(categoria);

        public static string PartidaDescripcion(EncofraCategoria categoria) => ReglasEncofra.PartidaDescripcion(categoria);

        public static EncofraCategoria? DesdeClave(string clave) => ReglasEncofra.DesdeClave(clave);

        public static int Secuencia(EncofraCategoria categoria) => ReglasEncofra.Secuencia(categoria);
        /// <summary>
        /// The overloads are chosen by argument type: one takes a category, the other a face kind.
        /// Both are answered by ReglasEncofra.
        /// </summary>
        public static int Secuencia(EncofraTipoCara tipo) => ReglasEncofra.Secuencia(tipo);

        public static bool CaraEncofrable(EncofraCategoria categoria, EncofraTipoCara tipo, double nz)
            => ReglasEncofra.CaraEncofrable(categoria, tipo, nz, false, false);
    }
}
