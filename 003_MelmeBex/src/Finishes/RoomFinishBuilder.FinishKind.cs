/*
 * Declares FinishKind, a private enum nested in RoomFinishBuilder that names five finish
 * categories.
 */
using Autodesk.Revit.DB;

namespace Finishes
{
    public partial class RoomFinishBuilder
    {
        private enum FinishKind
        {
            Tarrajeo,
            Pasta,
            Sellador,
            Pintura,
            Otro
        }
    }
}
