/*
 * Describes a family type offered for outlets: its Revit element id, family and type names,
 * placement mode and Revit mode text; Id stays InvalidElementId until it is set.
 */
using App.Text;
using Autodesk.Revit.DB;
using Electrical.Catalog;

namespace App.Layout
{
    /// <summary>Tipo de familia disponible para las tomas, con su modo de colocación.</summary>
    public sealed class FamilyTypeEntry
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Familia { get; set; } = StringTable.GetString56();
        public string Tipo { get; set; } = StringTable.GetString56();
        public PlacementMode Modo { get; set; } = PlacementMode.PorNivel;
        public string ModoRevit { get; set; } = StringTable.GetString56();

        /// <summary>
        /// Any mode except NoSoportado counts as supported, including the default PorNivel.
        /// </summary>
        public bool Soportada => Modo != PlacementMode.NoSoportado;

        /// <summary>
        /// The display text joins family and type with a separator taken from the string table.
        /// </summary>
        public override string ToString() => Familia + StringTable.GetString279() + Tipo;
    }
}
