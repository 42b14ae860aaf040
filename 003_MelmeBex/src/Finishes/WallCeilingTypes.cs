/*
 * Derives a floor type for a ceiling from a wall type, named after the wall type with a suffix
 * appended. It takes the wall's total width and the material of its first layer that has both a
 * thickness and a material. It then reuses a floor type with the derived name, or duplicates the
 * first non-foundation floor type that has a layered structure, and forces that type to one
 * structural layer of that width and material. Creating or changing types needs an open
 * transaction held by the caller.
 */
using System;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;

namespace Finishes
{
    internal static class WallCeilingTypes
    {
        public const string Sufijo = " (techo)";

        // Tipo de piso para el plafón de un tipo de MURO: su espesor y el primer material
        // con grosor de su estructura. Se reutiliza por nombre o se duplica de un tipo de
        // piso existente; re-correr re-ajusta su estructura.
        public static ElementId FindOrCreateCeilingType(Document doc, ElementId a)
        {
            WallType e = null;
            bool u;
            if (a != null)
            {
                e = doc.GetElement(a) as WallType;
                u = e == null;
            }
            else
            {
                u = true;
            }
            if (u)
                return null;
            // A null id, an id that is not a wall type, or a width under 1E-06 all return null
            // before anything changes.
            double num = e.Width;
            if (num < 1E-06)
                return null;
            ElementId elementId = ElementId.InvalidElementId;
            CompoundStructure compoundStructure = e.GetCompoundStructure();
            if (compoundStructure != null)
            {
                foreach (CompoundStructureLayer m in compoundStructure.GetLayers())
                {
                    // Zero-width layers are skipped; if no layer qualifies, the invalid id is kept
                    // and the new layer has no material.
                    if (!(m.Width <= 1E-09) && m.MaterialId != ElementId.InvalidElementId)
                    {
                        elementId = m.MaterialId;
                        break;
                    }
                }
            }
            string nombre = e.Name + StringTable.LookupString6316();
            // The name match ignores case, so an existing type that differs only in case is
            // reused.
            FloorType obj = new FilteredElementCollector(doc)
                .OfClass(typeof(FloorType))
                .Cast<FloorType>()
                .FirstOrDefault(t => string.Equals(t.Name, nombre, StringComparison.OrdinalIgnoreCase));
            if (obj == null)
            {
                FloorType floorType = new FilteredElementCollector(doc)
                    .OfClass(typeof(FloorType))
                    .Cast<FloorType>()
                    .FirstOrDefault(t => !t.IsFoundationSlab && t.GetCompoundStructure() != null);
                obj = ((floorType != null) ? floorType.Duplicate(nombre) as FloorType : null);
                if (obj == null)
                    return null;
            }
            CompoundStructure compoundStructure2 = obj.GetCompoundStructure();
            // The structure is rewritten unless it is already one layer of the wall's width,
            // within 1E-06, with the same material, so rerunning after the wall type changes
            // updates the type in place. Example: a 0.5 ft wall whose first thick layer has
            // material M yields one 0.5 ft structural layer of M.
            if (
                (compoundStructure2 == null
                || compoundStructure2.LayerCount != 1
                || !(Math.Abs(compoundStructure2.GetWidth() - num) <= 1E-06))
                || compoundStructure2.GetMaterialId(0) != elementId
            )
            {
                CompoundStructure compoundStructure3 = CompoundStructure.CreateSingleLayerCompoundStructure(
                    MaterialFunctionAssignment.Structure,
                    num,
                    elementId
                );
                compoundStructure3.EndCap = EndCapCondition.NoEndCap;
                obj.SetCompoundStructure(compoundStructure3);
            }
            return obj.Id;
        }
    }
}
