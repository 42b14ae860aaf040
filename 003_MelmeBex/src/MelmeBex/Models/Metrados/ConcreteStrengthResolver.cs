/*
 * Finds a concrete f'c in kgf/cm² for a Revit element from its material. It takes the element's
 * first material id, falling back to the structural material parameter, and converts the
 * compressive strength stored in that material's structural asset. When that strength is missing
 * or not positive, it parses the material name through ResistenciaConcreto instead. Every Revit
 * call sits in a try whose failure is logged and treated as not found, so the method returns null
 * rather than throwing.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Diagnostics2;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Resolución del f'c de concreto a partir del material del elemento,
    /// como respaldo cuando la resistencia no viene informada (T49).
    /// </summary>
    public static class ConcreteStrengthResolver
    {
        /// <summary>
        /// Resuelve f'c en kg/cm² a partir del primer material asociado al
        /// elemento: primero lee la compresión del concreto
        /// (<c>StructuralAsset.ConcreteCompression</c>) del activo estructural
        /// del material; si no, extrae la resistencia del propio nombre del
        /// material (acepta "C25/30", "HA-25", "f'c=250", "21 MPa", etc.).
        /// </summary>
        public static int? ResolveFromMaterial(Document doc, Element host)
        {
            // Null inputs return null at once, without reaching the logging path.
            if (doc == null || host == null) return null;
            try
            {
                ElementId matId = ElementId.InvalidElementId;
                try
                {
                    // FirstOrDefault gives null for an element with no materials. The coalesce
                    // turns that into InvalidElementId so the parameter fallback below runs.
                    matId = host.GetMaterialIds(false).FirstOrDefault() ?? ElementId.InvalidElementId;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Metrados", "MetradosLookupTables.ResolveFromMaterial", ex);
                }
                if (matId == null || matId == ElementId.InvalidElementId)
                {
                    try
                    {
                        // Read only when the material list gave nothing. The StorageType check
                        // avoids calling AsElementId on a parameter that holds another kind of
                        // value.
                        Parameter mp = host.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                        if (mp != null && mp.StorageType == StorageType.ElementId)
                            matId = mp.AsElementId();
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException("Metrados", "MetradosLookupTables.ResolveFromMaterial", ex);
                    }
                }

                if (matId == null || matId == ElementId.InvalidElementId) return null;

                var mat = doc.GetElement(matId) as Material;
                if (mat == null) return null;

                try
                {
                    ElementId saId = mat.StructuralAssetId;
                    if (saId != ElementId.InvalidElementId)
                    {
                        var propSet = doc.GetElement(saId) as PropertySetElement;
                        StructuralAsset asset = propSet != null ? propSet.GetStructuralAsset() : null;
                        if (asset != null)
                        {
                            double compression = asset.ConcreteCompression;
                            if (compression > 0)
                            {
                                // ConcreteCompression is in Revit internal units, so it is
                                // converted to MPa first. For example, 25 MPa gives round(25 ×
                                // 10.19716) = round(254.93) = 255 kgf/cm².
                                double mpa = UnitUtils.ConvertFromInternalUnits(compression, UnitTypeId.Megapascals);
                                return (int)Math.Round(mpa * 10.19716); // MPa → kgf/cm²
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Metrados", "MetradosLookupTables.ResolveFromMaterial", ex);
                }

                // Reached when there is no structural asset, its compression is zero or negative,
                // or reading it failed. A name like "C25/30" also yields 255.
                int? fromName = ParseFcFromName(mat.Name);
                if (fromName.HasValue) return fromName;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Metrados", "MetradosLookupTables.ResolveFromMaterial", ex);
            }
            return null;
        }

        /// <summary>
        /// Interpreta la resistencia (f'c, kgf/cm²) que figure en un nombre de
        /// concreto. Acepta distintas formas de escribirla: "f'c=250",
        /// "f'c 280 FL", "C25/30", "F'C=400 kgf/cm2", "21 MPa",
        /// "28 N/mm²", "4,000 psi", "3 ksi", "25 KN/m2", "4 kg/cm2"... y
        /// prioriza la del F'c frente a otros números del nombre (p. ej. las
        /// dimensiones de un prisma "F'C 280 KGF 15/30").
        ///
        /// Devuelve <c>null</c> si ninguna de las formas se reconoce con
        /// confianza.
        /// </summary>
        public static int? ParseFcFromName(string name)
        {
            double? f = ResistenciaConcreto.Interpretar(name);
            // Rounds to the nearest whole kgf/cm². A bare number with no unit or f'c returns null
            // here, because Interpretar is used rather than InterpretarValor.
            return f.HasValue ? (int)Math.Round(f.Value) : (int?)null;
        }
    }
}
