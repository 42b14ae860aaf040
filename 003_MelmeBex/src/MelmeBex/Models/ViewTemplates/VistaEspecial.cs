/*
 * An extra view to produce on top of the plain view kind. Ninguna is 0, so a field never set means
 * no special view.
 */
namespace MelmeBex.Models.ViewTemplates
{
    public enum VistaEspecial
    {
        Ninguna,        // Vista normal según el tipo
        ElevacionNorte, // Elevación norte (Y+)
        ElevacionSur,   // Elevación sur (Y-)
        ElevacionEste,  // Elevación este (X+)
        ElevacionOeste, // Elevación oeste (X-)
        CorteLongitudinal, // Sección longitudinal
        CorteTransversal,  // Sección transversal
        Vista3D         // Vista 3D isométrica
    }
}
