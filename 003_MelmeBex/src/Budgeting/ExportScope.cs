/*
 * What the live link sends of the model: the whole model, or only what the linked 3D view shows.
 */
namespace Budgeting
{
    public enum ExportScope
    {
        ModeloCompleto,
        VistaActual
    }
}
