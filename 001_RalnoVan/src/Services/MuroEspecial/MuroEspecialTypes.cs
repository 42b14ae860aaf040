/*
 * Seven value sets for the MuroEspecial services, each numbered from 0 in declaration order, so
 * the first member of each is its default.
 */
namespace RalnoVan.Services.MuroEspecial
{
    public enum FormaBarra
    {
        Seccion,
        Longitudinal,
    }

    public enum FormaMuro
    {
        SoloPantalla,
        TInvertida,
        L,
        LInvertida,
    }

    /// <summary>
    /// Fourteen members, valued 0 (VerticalTierra) to 13 (ArranqueLibre).
    /// </summary>
    public enum GrupoMuro
    {
        VerticalTierra,
        VerticalLibre,
        Baston,
        HorizontalTierra,
        HorizontalLibre,
        Corona,
        ZapataInferior,
        ZapataSuperior,
        LongInferior,
        LongSuperior,
        Dentellon,
        DentellonLong,
        ArranqueTierra,
        ArranqueLibre,
    }

    /// <summary>
    /// Ordered Correcto, Aviso, Error, so Error holds the largest value, 2.
    /// </summary>
    public enum NivelRevision
    {
        Correcto,
        Aviso,
        Error,
    }

    /// <summary>
    /// Six members, from Traslape at 0 to Anclaje at 5.
    /// </summary>
    public enum ParametroMuro
    {
        Traslape,
        PataArranque,
        LargoBaston,
        PataCorona,
        PataZapata,
        Anclaje,
    }

    public enum RemateSuperior
    {
        Gancho,
        Horquilla,
        Recto,
    }

    public enum TipoMuro
    {
        Contencion,
        Sotano,
        Cisterna,
    }
}
