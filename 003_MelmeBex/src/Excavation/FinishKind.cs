/*
 * The kind of finish an element carries (ElementFinishes.ResolveFinish): plaster, putty, sealer,
 * paint, flooring or other.
 */
namespace Excavation
{
    public enum FinishKind
    {
        Tarrajeo,
        Pasta,
        Sellador,
        Pintura,
        Piso,
        Otro
    }
}
