/*
 * Value sets for the structural analysis model; each starts at 0 with its first member.
 */
using System.Windows;
using Autodesk.Revit.DB;

namespace RalnoVan.Models.IngEstruc
{
    /// <summary>
    /// The name matches Autodesk.Revit.DB.ElementType. Inside this namespace the enum is chosen,
    /// and code importing both namespaces must qualify one of them.
    /// </summary>
    public enum ElementType
    {
        Beam,
        Column,
        Brace,
        Wall,
        Slab,
        Foundation
    }

    public enum MaterialType
    {
        Concrete,
        Steel,
        Masonry,
        Wood
    }

    public enum SectionShape
    {
        Rectangular,
        Circular,
        ISection,
        TSection,
        LSection
    }

    public enum LoadCaseType
    {
        Dead,
        Live,
        Wind,
        Seismic,
        Snow,
        Temperature,
        Notional
    }

    public enum LoadDirection
    {
        GlobalX,
        GlobalY,
        GlobalZ,
        LocalX,
        LocalY,
        LocalZ
    }

    /// <summary>
    /// LRFD and ASD are the load and resistance factor design method and the allowable stress
    /// design method.
    /// </summary>
    public enum CombinationType
    {
        LRFD,
        ASD,
        Custom
    }

    public enum ReleaseType
    {
        Fixed,
        Hinged,
        Roller
    }

    public enum TipoDeArea
    {
        Losa,
        Muro
    }
}
