/*
 * The request the union window hands to Revit's thread: pick the two runs, recompute the preview,
 * or apply it.
 */
namespace SelreTix.UI.Views
{
    public enum OpUnion { Seleccionar, Recalcular, Aplicar }
}
