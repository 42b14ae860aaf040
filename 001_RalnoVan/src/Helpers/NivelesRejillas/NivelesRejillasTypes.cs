/*
 * Value sets for the levels and grids code. Each starts at 0 with its first member, so EstadoNivel
 * defaults to Existente and VistaNivel to Planta.
 */
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers.NivelesRejillas
{
    public enum EstadoNivel
    {
        Existente,
        Adoptado,
        Nuevo,
    }

    public enum FalloEje
    {
        EtiquetaVacia,
        EtiquetaInvalida,
        EtiquetaRepetida,
        EtiquetaOcupada,
        EspaciadoInvalido,
    }

    /// <summary>
    /// Follows the same pattern as FalloEje for its first four members, then has two Cota members
    /// where FalloEje has EspaciadoInvalido.
    /// </summary>
    public enum FalloNivel
    {
        NombreVacio,
        NombreInvalido,
        NombreRepetido,
        NombreOcupado,
        CotaInvalida,
        CotaRepetida,
    }

    public enum FamiliaEje
    {
        Vertical,
        Horizontal,
        Otra,
    }

    public enum OrigenPropuesta
    {
        Existentes,
        Adopcion,
        Derivada,
        Vacia,
        PropiosConservados,
        AjenosConservados,
        SoloDescolgar,
        ConvertirLaOtra,
    }

    public enum VistaNivel
    {
        Planta,
        TechoReflejado,
        Estructural,
        Area,
    }
}
