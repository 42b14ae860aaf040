/*
 * Enums for syncing a Revit model with a structural analysis model. They cover the object types on
 * both sides, mapping and sync state, sync direction, force components, diff operations, log
 * severity, material, unit system and report format.
 */
namespace MelmeBex.Models.RevitETABS
{
    #region Enums

    /// <summary>Tipo de elemento estructural en el modelo analitico ETABS.</summary>
    public enum ETABSObjectType
    {
        FrameColumn,
        FrameBeam,
        FrameBrace,
        ShellFloor,
        ShellWall,
        /// <summary>
        /// Unknown is the last member here, as it is in the element category enum below.
        /// </summary>
        Unknown
    }

    /// <summary>Estado del mapeo entre un elemento Revit y su objeto analitico ETABS.</summary>
    public enum MappingStatus
    {
        Mapped,
        Pending,
        Orphaned,
        Error
    }

    /// <summary>Componentes de fuerza interna para comparacion detallada.</summary>
    public enum ForceComponent
    {
        /// <summary>
        /// Six internal force components: axial force, two shears, torsion and two moments, with
        /// the shears and moments named by local axes 2 and 3.
        /// </summary>
        Axial,
        ShearV2,
        ShearV3,
        Torsion,
        MomentM2,
        MomentM3
    }

    /// <summary>Direccion de sincronizacion entre Revit y ETABS.</summary>
    public enum SyncDirection
    {
        RevitToETABS,
        ETABSToRevit,
        Bidirectional
    }

    /// <summary>Estado del motor de sincronizacion.</summary>
    public enum SyncStatus
    {
        /// <summary>
        /// Idle is the zero member and so the default engine state.
        /// </summary>
        Idle,
        Syncing,
        Pending,
        Locked,
        Error,
        Disconnected
    }

    /// <summary>Sistema de unidades activo en la sesion ETABS.</summary>
    public enum UnitSystem
    {
        /// <summary>
        /// These are the same members as the regional UnitSystem enum, but this is a distinct type
        /// in another namespace, so files that use both namespaces must qualify the name.
        /// </summary>
        Metric,
        Imperial
    }

    /// <summary>Clasificacion del elemento en el modelo Revit.</summary>
    public enum RevitElementCategory
    {
        StructuralColumn,
        StructuralBeam,
        StructuralBrace,
        Floor,
        StructuralWall,
        StructuralFoundation,
        Unknown
    }

    /// <summary>Operacion de diferencia para mostrar en la malla de datos.</summary>
    public enum DiffOperation
    {
        Add,
        Modify,
        Delete
    }

    /// <summary>Nivel de severidad de una entrada de log.</summary>
    public enum SyncSeverity
    {
        Info,
        Warning,
        Error
    }

    /// <summary>Material estructural predominante del elemento.</summary>
    public enum StructuralMaterial
    {
        Concrete,
        Steel,
        Wood,
        Other
    }

    /// <summary>
    /// Formato de salida para exportacion de reportes analiticos.
    /// </summary>
    public enum ReportFormat
    {
        /// <summary>
        /// The explicit values keep PDF at 0 and Excel at 1 even if members are reordered or added.
        /// </summary>
        PDF = 0,
        Excel = 1
    }

    #endregion
}
