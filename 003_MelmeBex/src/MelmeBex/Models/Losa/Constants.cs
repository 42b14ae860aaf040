/*
 * Constants and option enums for the slab tool: module identity, ribbon placement, unit factors
 * between metres, centimetres and feet, and user message texts. The enums give the structural
 * type, creation mode, geometry type and slope direction a slab can take. The first member of each
 * enum is its default value.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace MelmeBex.Models.Losa;

/// <summary>
/// Constantes de la aplicación de losa
/// </summary>
public static class Constants
{
    #region Application Info
    public const string APP_NAME = "Losa";
    public const string APP_VERSION = "7.1.0";
    public const string NAMESPACE = "Losa";
    public const string MODULE_NAME = "Losa";
    public const string VENDOR_URL = "https://evvilin.example/";
    #endregion

    #region UI Configuration
    public const string RIBBON_TAB_NAME = "Evvilin";
    public const string RIBBON_PANEL_NAME = "Estructura";
    #endregion

    #region Conversions
    public const double METERS_TO_FEET = 3.280839895013123;
    /// <summary>
    /// CM_TO_FEET is METERS_TO_FEET divided by 100, so a 20 cm slab is 20 × 0.0328084 ≈ 0.656 ft.
    /// </summary>
    public const double CM_TO_FEET = 0.03280839895013123;
    public const double FEET_TO_METERS = 0.3048;
    /// <summary>
    /// FEET_TO_CM is FEET_TO_METERS times 100, so 0.656 ft × 30.48 ≈ 20 cm.
    /// </summary>
    public const double FEET_TO_CM = 30.48;
    #endregion

    #region Messages
    public static class Messages
    {
        public const string WARNING_TITLE = "Aviso";
        public const string ERROR_TITLE = "Error";
        public const string SUCCESS_TITLE = "Éxito";
        public const string INFO_TITLE = "Información";

        /// <summary>
        /// These message texts are in Spanish and are paired with the title constants above.
        /// </summary>
        public const string NO_DOCUMENT = "No hay un documento de Revit abierto.";
        public const string NO_FLOOR_TYPE = "No se encontraron tipos de losa en el proyecto.";
        public const string NO_LEVELS = "No se encontraron niveles en el proyecto.";
        public const string OPERATION_CANCELLED = "Operación cancelada por el usuario.";
    }
    #endregion

    /// <summary>
    /// Solid is the first member, which makes it the default value; None marks a slab with no
    /// structural type to note.
    /// </summary>
    public enum SlabStructuralType
    {
        Solid,      // Sólida
        None,
    }

    public enum SlabCreationMode
    {
        ManualPoints,           // Puntos manuales
        FromWalls,
        FromRoom,
        FromModelLines,
        FromSketch,
        FromExistingFloor,
        TwoPointRectangle,
        FromBeams,
        AutoFromStructure,
    }

    public enum SlabGeometryType
    {
        Flat,       // Sin Pendientes
        SingleSlope,    // Una Pendiente
        DualSlope,      // Dos Pendientes
        MultiSlope
    }

    /// <summary>
    /// None is the zero member and therefore the default for a slope direction.
    /// </summary>
    public enum SlopeDirection
    {
        None,
        North,
        South,
        East,
        West,
        NorthEast,
        NorthWest,
        SouthEast,
        SouthWest,
        ToCenter,
        FromCenter
    }
}
