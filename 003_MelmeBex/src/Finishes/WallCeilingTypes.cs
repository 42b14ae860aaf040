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
        public static ElementId FindOrCreateCeilingType(Document doc, ElementId tipoMuroId)
        {
            WallType tipoMuro = null;
            bool sinTipo;
            if (tipoMuroId != null)
            {
                tipoMuro = doc.GetElement(tipoMuroId) as WallType;
                sinTipo = tipoMuro == null;
            }
            else
            {
                sinTipo = true;
            }
            if (sinTipo)
                return null;
            // A null id, an id that is not a wall type, or a width under 1E-06 all return null
            // before anything changes.
            double ancho = tipoMuro.Width;
            if (ancho < 1E-06)
                return null;
            ElementId materialId = ElementId.InvalidElementId;
            CompoundStructure compoundStructure = tipoMuro.GetCompoundStructure();
            if (compoundStructure != null)
            {
                foreach (CompoundStructureLayer capa in compoundStructure.GetLayers())
                {
                    // Zero-width layers are skipped; if no layer qualifies, the invalid id is kept
                    // and the new layer has no material.
                    if (!(capa.Width <= 1E-09) && capa.MaterialId != ElementId.InvalidElementId)
                    {
                        materialId = capa.MaterialId;
                        break;
                    }
                }
            }
            string nombre = tipoMuro.Name + StringTable.LookupString6316();
            // The name match ignores case, so an existing type that differs only in case is
            // reused.
            FloorType tipoPiso = new FilteredElementCollector(doc)
                .OfClass(typeof(FloorType))
                .Cast<FloorType>()
                .FirstOrDefault(t => string.Equals(t.Name, nombre, StringComparison.OrdinalIgnoreCase));
            if (tipoPiso == null)
            {
                FloorType floorType = new FilteredElementCollector(doc)
                    .OfClass(typeof(FloorType))
                    .Cast<FloorType>()
                    .FirstOrDefault(t => !t.IsFoundationSlab && t.GetCompoundStructure() != null);
                tipoPiso = ((floorType != null) ? floorType.Duplicate(nombre) as FloorType : null);
                if (tipoPiso == null)
                    return null;
            }
            CompoundStructure estructuraPiso = tipoPiso.GetCompoundStructure();
            // The structure is rewritten unless it is already one layer of the wall's width,
            // within 1E-06, with the same material, so rerunning after the wall type changes
            // updates the type in place. Example: a 0.5 ft wall whose first thick layer has
            // material M yields one 0.5 ft structural layer of M.
            if (
                (estructuraPiso == null
                || estructuraPiso.LayerCount != 1
                || !(Math.Abs(estructuraPiso.GetWidth() - ancho) <= 1E-06))
                || estructuraPiso.GetMaterialId(0) != materialId
            )
            {
                CompoundStructure estructuraNueva = CompoundStructure.CreateSingleLayerCompoundStructure(
                    MaterialFunctionAssignment.Structure,
                    ancho,
                    materialId
                );
                estructuraNueva.EndCap = EndCapCondition.NoEndCap;
                tipoPiso.SetCompoundStructure(estructuraNueva);
            }
            return tipoPiso.Id;
        }
    }
}
