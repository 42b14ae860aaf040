/*
 * Enumerations whose members the files of this namespace use by name.
 */
global using Region = Electrical.Catalog.ProjectRegion;

namespace Electrical.Catalog
{
    /// <summary>The standard a project follows; the files also call it Region.</summary>
    public enum ProjectRegion { Peru, EstadosUnidos, Europa, CentroamericaRD, Personalizado }

    public enum EndpointKind { AguaPotable, Desague, Ventilacion, ContraIncendios, Mecanico, Electrico, Otro }

    public enum LoadUsage { Iluminacion, Tomacorrientes }

    public enum SupplyKind { Tanque, Valvula }

    public enum UsageKind { Privado, Publico }

    /// <summary>
    /// Extra is declared as Alto, so both names share one value: they compare equal, and converting
    /// the value to text cannot tell which name was used.
    /// </summary>
    public enum SprinklerClass { Ligero, Ordinario, Alto, Extra = Alto }

    public enum RouteOrder { Recorrido, Serpentina }

    public enum LoadScope { Ambas, Iluminacion, Tomacorrientes }

    public enum RegionCategory { Americano, Europeo }

    /// <summary>
    /// Placement.SeColoca counts only Bloqueada and SinAnfitrion as not placed, so any new state
    /// added here counts as placed unless that check changes.
    /// </summary>
    public enum PlacementState { Enposicion, Desplazada, MuyJunta, Bloqueada, SinAnfitrion }

    public enum PendingVerdict { Correcta, Insuficiente, SinPendiente, NoAplica }

    public enum ParameterAction { Agregar, Quitar, Revisar }

    /// <summary>
    /// Quantifier.Check tags each obstruction with one of these faces, and ElementClearance derives
    /// one free flag per member.
    /// </summary>
    public enum FaceSide { Arriba, Frente, Lado }

    public enum DuctVerdict { Correcto, VelocidadAlta, Subdimensionado, Ambos, SinCaudal }

    public enum DuctShape { Redondo, Rectangular }

    public enum CeilingKind { Falso, Losa }

    public enum PlacementMode { PorAnfitrion, PorCara, PorNivel, NoSoportado }
}
