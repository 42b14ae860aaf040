/*
 * Describes one element category that can be labeled, pairing it with its tag category and holding
 * the counts of total and unlabeled items plus the chosen tag type. The constructor fixes the
 * category pair and the room flag. The counts, TagSymbolId and TagNombre are settable, so they can
 * be filled in after construction. Display and ToString render these values for a list, and
 * Catalogo holds the fixed set of category pairs.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Windows;

namespace RalnoVan.VelteTec.Models
{
    public class TagCategoryOption
    {
        public string Nombre { get; set; }
        /// <summary>
        /// ElementCategory, TagCategory and IsRoom are get-only, so only the constructor assigns
        /// them.
        /// </summary>
        public BuiltInCategory ElementCategory { get; }
        public BuiltInCategory TagCategory { get; }
        public bool IsRoom { get; }

        public int Total { get; set; }        
        public int SinEtiquetar { get; set; } 
        /// <summary>
        /// Starts as InvalidElementId, so HayEtiqueta is false for a non-room category until a tag
        /// type is assigned.
        /// </summary>
        public ElementId TagSymbolId { get; set; } = ElementId.InvalidElementId;
        
        public string TagNombre { get; set; }

        /// <summary>
        /// Rooms always count as having a tag. Any other category needs a TagSymbolId that is
        /// neither null nor InvalidElementId.
        /// </summary>
        public bool HayEtiqueta => IsRoom || (TagSymbolId != null && TagSymbolId != ElementId.InvalidElementId);

        /// <summary>
        /// The unlabeled count comes first and the total second. For example, Nombre "X" with
        /// SinEtiquetar 3 and Total 10 gives "X  ·  3/10".
        /// </summary>
        public string Display => $"{Nombre}  ·  {SinEtiquetar}/{Total}";

        public TagCategoryOption(string nombre, BuiltInCategory elementCategory, BuiltInCategory tagCategory, bool isRoom = false)
        {
            Nombre = nombre;
            ElementCategory = elementCategory;
            TagCategory = tagCategory;
            IsRoom = isRoom;
        }

        public override string ToString() => Display;

        /// <summary>
        /// Each tuple is ordered element category, tag category, room flag. Only OST_Rooms carries
        /// true, matching the isRoom argument of the constructor.
        /// </summary>
        public static IReadOnlyList<(BuiltInCategory Elemento, BuiltInCategory Etiqueta, bool Espacio)> Catalogo { get; } =
            new List<(BuiltInCategory, BuiltInCategory, bool)>
            {
                (BuiltInCategory.OST_StructuralColumns,    BuiltInCategory.OST_StructuralColumnTags,     false),
                (BuiltInCategory.OST_StructuralFraming,    BuiltInCategory.OST_StructuralFramingTags,    false),
                (BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_StructuralFoundationTags, false),
                (BuiltInCategory.OST_Floors,               BuiltInCategory.OST_FloorTags,                false),
                (BuiltInCategory.OST_Walls,                BuiltInCategory.OST_WallTags,                 false),
                (BuiltInCategory.OST_Doors,                BuiltInCategory.OST_DoorTags,                 false),
                (BuiltInCategory.OST_Windows,              BuiltInCategory.OST_WindowTags,               false),
                (BuiltInCategory.OST_Rooms,                BuiltInCategory.OST_RoomTags,                 true),
                (BuiltInCategory.OST_Furniture,            BuiltInCategory.OST_FurnitureTags,            false),
                (BuiltInCategory.OST_PipeCurves,           BuiltInCategory.OST_PipeTags,                 false),
                (BuiltInCategory.OST_PlumbingFixtures,     BuiltInCategory.OST_PlumbingFixtureTags,      false),
                (BuiltInCategory.OST_DuctCurves,           BuiltInCategory.OST_DuctTags,                 false),
                (BuiltInCategory.OST_MechanicalEquipment,  BuiltInCategory.OST_MechanicalEquipmentTags,  false),
                (BuiltInCategory.OST_Conduit,              BuiltInCategory.OST_ConduitTags,              false),
                (BuiltInCategory.OST_CableTray,            BuiltInCategory.OST_CableTrayTags,            false),
                (BuiltInCategory.OST_ElectricalFixtures,   BuiltInCategory.OST_ElectricalFixtureTags,    false),
                (BuiltInCategory.OST_LightingFixtures,     BuiltInCategory.OST_LightingFixtureTags,      false),
            };
    }
}
