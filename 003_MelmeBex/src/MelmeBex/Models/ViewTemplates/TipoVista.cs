/*
 * Kinds of view a template applies to. The values are implicit, 0 to 7 in declaration order, so
 * inserting a member renumbers every kind after it.
 */
namespace MelmeBex.Models.ViewTemplates
{
    public enum TipoVista
    {
        Planta,      // Plantas arquitectónicas/estructurales/MEP
        Cielo,       // Plantas de cielo raso (RCP)
        Area,        // Plantas de área (Area Plans)
        Alzado,      // Fachadas N/S/E/O
        Seccion,     // Cortes longitudinales/transversales
        Detalle,     // Detalles constructivos
        Vista3D,     // Vistas tridimensionales
        Recorrido    // Walkthroughs/animaciones
    }

}
