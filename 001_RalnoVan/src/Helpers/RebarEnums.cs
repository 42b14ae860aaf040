/*
 * Option sets for the reinforcing-steel code. All members have implicit values starting at 0, so
 * the first one listed in each set (Uncoated, Other, Normal, Viga, A, Rectangular) is what an
 * unset field holds. GrupoArmado is internal to the assembly.
 */
namespace RalnoVan.Helpers
{
    public enum BarCoating
    {
        Uncoated,
        EpoxyClose,
        EpoxyOther,
    }

    public enum CastingPosition
    {
        Other,
        Top,
    }

    public enum ConcreteWeight
    {
        Normal,
        Lightweight,
    }

    internal enum GrupoArmado
    {
        Viga,
        VigaCimentacion,
        Columna,
        Zapata,
        Pilote,
        Muro,
        MuroEsquina,
        MuroBorde,
        Losa,
        Escalera,
        Rampa,
        Nudo,
        Vano,
    }

    public enum TensionSpliceClass
    {
        A,
        B,
    }

    public enum TipoDeSeccion
    {
        Rectangular,
        L,
        T,
        Otra,
    }
}
