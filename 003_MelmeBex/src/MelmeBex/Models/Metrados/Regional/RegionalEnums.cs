/*
 * Regional takeoff enums for discipline, structural element kind, concrete strength unit and unit
 * system. Concreto, Columna, KgfCm2 and Metric are the zero members and so are the defaults.
 */
namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>Takeoff discipline.</summary>
    public enum Discipline
    {
        Concreto,
        Acero,
        Encofrado,
        Albanileria,
        Acabados,
        Carpinteria,
        Instalaciones
    }

    /// <summary>Kind of structural element.</summary>
    public enum ElementKind
    {
        Columna,
        Viga,
        Losa,
        Placa,
        Zapata,
        Escalera,
        Cimentacion,
        Desconocido
    }

    /// <summary>Unit in which concrete strength is displayed.</summary>
    public enum StrengthUnit
    {
        KgfCm2,
        MPa,
        Psi
    }

    /// <summary>Unit system of a region.</summary>
    public enum UnitSystem
    {
        /// <summary>
        /// The RevitETABS namespace declares another UnitSystem enum with the same members, so code
        /// that imports both namespaces must qualify the name.
        /// </summary>
        Metric,
        Imperial
    }
}
