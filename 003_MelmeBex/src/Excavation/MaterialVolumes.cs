/*
 * Reads material data from Revit elements and compound types for quantity takeoff. It converts
 * internal cubic feet to cubic metres and maps each material to a ClaseMaterial through
 * ClasificadorMaterial. VolumeByClass and MaterialLayerVolumes take per-material volumes from
 * GetMaterialVolume, and FirstMaterialOfClass and VolumeOfClass build on them. ElementVolumeM3
 * instead sums solid volumes from the element's geometry. MaterialLayers turns a type's compound
 * structure into MaterialLayer rows, which DominantMaterialClass then ranks. Failures are logged
 * through ErrorLogger and give empty, partial or fallback results instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.Metrados;
using Diagnostics2;

namespace Excavation
{
    /// <summary>
    /// Extracción de volumetría por material y composición de capas de los tipos compuestos.
    /// </summary>
    public static class MaterialVolumes
    {
        /// <summary>
        /// Cubic feet to cubic metres (0.3048³); for example, 10 ft³ times this factor is about
        /// 0.2832 m³.
        /// </summary>
        private const double Ft3AM3 = 0.028316846592000004;

        /// <summary>
        /// One shared Options instance serves every geometry read: fine detail so solids are
        /// complete, hidden objects excluded, and no references because only volumes are read.
        /// </summary>
        private static readonly Options OpcionesSolidos = new Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = false,
            DetailLevel = ViewDetailLevel.Fine
        };

        /// <summary>Clase funcional del material (Concreto/Acero/...) a partir de su Id.</summary>
        public static ClaseMaterial MaterialClassById(Document doc, ElementId idMaterial)
        {
            // Null or invalid ids return Otro without a document lookup; an id that resolves to a
            // non-Material element also ends as Otro through MaterialClassOf's null check.
            if (idMaterial == null || idMaterial == ElementId.InvalidElementId)
                return ClaseMaterial.Otro;
            return MaterialClassOf(doc.GetElement(idMaterial) as Material);
        }

        /// <summary>Clase funcional de un <see cref="Material"/>.</summary>
        public static ClaseMaterial MaterialClassOf(Material material)
        {
            if (material == null) return ClaseMaterial.Otro;
            return ClasificadorMaterial.Clasificar(material.MaterialClass, material.Name);
        }

        /// <summary>Nombre del material por Id (o el texto por defecto).</summary>
        public static string MaterialNameById(Document doc, ElementId idMaterial)
        {
            // Same guards as MaterialClassById, but a missing id or a non-Material element falls
            // back to the shared default text from StringTable.
            if (idMaterial == null || idMaterial == ElementId.InvalidElementId)
                return StringTable.DecodedString195();
            return (doc.GetElement(idMaterial) as Material)?.Name
                   ?? StringTable.DecodedString195();
        }

        /// <summary>
        /// Volumen por material de un elemento (m³), ya clasificado.
        /// </summary>
        public static Dictionary<ClaseMaterial, double> VolumeByClass(Element elemento)
        {
            // Materials that map to the same class are summed, so two materials of 0.4 and 0.1 m³
            // in one class give a single 0.5 m³ entry.
            var totales = new Dictionary<ClaseMaterial, double>();
            try
            {
                // Passing false leaves paint materials out, so only body materials are measured.
                foreach (ElementId idMat in elemento.GetMaterialIds(false))
                {
                    double m3 = elemento.GetMaterialVolume(idMat) * Ft3AM3;
                    // Volumes at or below 1e-9 m³ count as absent, so materials with no real
                    // volume never create entries.
                    if (m3 <= 1e-9) continue;

                    ClaseMaterial clase = MaterialClassById(elemento.Document, idMat);
                    totales[clase] = totales.TryGetValue(clase, out double acum) ? acum + m3 : m3;
                }
            }
            catch (Exception ex)
            {
                // Totals gathered before the exception are still returned, so the dictionary may
                // be partial or empty.
                ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.GetString1453(), ex);
            }
            return totales;
        }

        /// <summary>
        /// Lista de materiales de un elemento en orden determinista (mayor volumen primero).
        /// Devuelve tuplas (material, clase, volumen m³).
        /// </summary>
        public static List<(string Material, ClaseMaterial Clase, double VolumenM3)> MaterialLayerVolumes(Element elemento)
        {
            var lista = new List<(string, ClaseMaterial, double)>();
            try
            {
                foreach (ElementId idMat in elemento.GetMaterialIds(false))
                {
                    double m3 = elemento.GetMaterialVolume(idMat) * Ft3AM3;
                    if (m3 <= 1e-9) continue;
                    lista.Add((MaterialNameById(elemento.Document, idMat),
                               MaterialClassById(elemento.Document, idMat), m3));
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.GetString1454(), ex);
            }
            // OrderByDescending is stable, so materials of equal volume keep the order
            // GetMaterialIds gave them; after a failure the partial list is still sorted and
            // returned.
            return lista.OrderByDescending(m => m.Item3).ToList();
        }

        /// <summary>Nombre + clase del material con mayor volumen, o null si no hay.</summary>
        public static (string Material, ClaseMaterial Clase)? FirstMaterialOfClass(
            Element elemento, ClaseMaterial? filtrarClase = null)
        {
            // The list is largest first, so with no filter this returns the largest material
            // overall and with a filter the largest of that class; null when nothing matches.
            foreach ((string mat, ClaseMaterial clase, _) in MaterialLayerVolumes(elemento))
            {
                if (filtrarClase.HasValue && clase != filtrarClase.Value) continue;
                return (mat, clase);
            }
            return null;
        }

        /// <summary>Volumen (m³) de una clase concreta en el elemento.</summary>
        public static double VolumeOfClass(Element elemento, ClaseMaterial clase)
        {
            return VolumeByClass(elemento).TryGetValue(clase, out double v) ? v : 0.0;
        }

        /// <summary>
        /// Volumen sólido real (m³) del elemento recorriendo su geometría con
        /// <see cref="Solid.Volume"/> (expresado en pies³ convertido a m³).
        /// </summary>
        public static double ElementVolumeM3(Element elemento)
        {
            try
            {
                GeometryElement geo = elemento.get_Geometry(OpcionesSolidos);
                // A null geometry or any exception gives 0.0.
                if (geo == null) return 0.0;
                return AcumularVolumenGeometrico(geo) * Ft3AM3;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.GetString1455(), ex);
                return 0.0;
            }
        }

        private static double AcumularVolumenGeometrico(GeometryElement geometria)
        {
            double total = 0.0;
            foreach (GeometryObject obj in geometria)
            {
                // The 1e-9 threshold here applies in cubic feet, before conversion; empty or
                // degenerate solids are skipped.
                if (obj is Solid solido && solido.Volume > 1e-9)
                {
                    total += solido.Volume;
                    continue;
                }
                // Instances are expanded recursively, so geometry nested at any depth is counted;
                // other objects such as curves add nothing.
                if (obj is GeometryInstance instancia)
                {
                    GeometryElement interno = instancia.GetInstanceGeometry();
                    if (interno != null) total += AcumularVolumenGeometrico(interno);
                }
            }
            return total;
        }

        /// <summary>
        /// Capas del compound structure de un tipo con su material/clase, espesor y función.
        /// </summary>
        public static List<MaterialLayer> MaterialLayers(Document doc, HostObjAttributes tipo)
        {
            var resultado = new List<MaterialLayer>();
            CompoundStructure cs = tipo?.GetCompoundStructure();
            if (cs == null) return resultado;

            try
            {
                IList<CompoundStructureLayer> capas = cs.GetLayers();
                // Layers from the first to the last core index inclusive are core, and those
                // before the first are exterior side. With five layers and core 1 to 3, layer 0 is
                // exterior and layer 4 has both flags false.
                int indexNucleoIni = cs.GetFirstCoreLayerIndex();
                int indexNucleoFin = cs.GetLastCoreLayerIndex();

                for (int i = 0; i < capas.Count; i++)
                {
                    CompoundStructureLayer capa = capas[i];
                    // Width is in internal feet and stored in metres, so 0.5 ft becomes 0.1524 m;
                    // Indice keeps the GetLayers position.
                    resultado.Add(new MaterialLayer
                    {
                        Indice = i,
                        Clase = MaterialClassById(doc, capa.MaterialId),
                        Material = MaterialNameById(doc, capa.MaterialId),
                        EspesorM = UnitUtils.ConvertFromInternalUnits(capa.Width, UnitTypeId.Meters),
                        Funcion = capa.Function,
                        EsNucleo = i >= indexNucleoIni && i <= indexNucleoFin,
                        LadoExterior = i < indexNucleoIni
                    });
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.GetString1456(), ex);
            }
            return resultado;
        }

        /// <summary>Clase dominante (mayor espesor estructural) del núcleo.</summary>
        public static ClaseMaterial DominantMaterialClass(IReadOnlyList<MaterialLayer> capas)
        {
            var nucleo = capas.Where(c => c.EsNucleo).ToList();
            // Structure-function core layers rank first, thickest first.
            var estructurales = nucleo
                .Where(c => c.Funcion == MaterialFunctionAssignment.Structure)
                .OrderByDescending(c => c.EspesorM)
                .ToList();

            // With no structural core layer, the thickest core layer of any function decides; on
            // equal thickness the earlier layer wins.
            if (estructurales.Count == 0)
                estructurales = nucleo.OrderByDescending(c => c.EspesorM).ToList();

            // With no core layers at all, FirstOrDefault returns default(ClaseMaterial), the
            // member whose value is zero.
            return estructurales.Select(c => c.Clase).FirstOrDefault();
        }

        /// <summary>Clase del material asignado al parámetro de material del elemento.</summary>
        public static ClaseMaterial PrimaryMaterialClass(Element elemento)
        {
            try
            {
                // A missing parameter, one without a value, or a storage type other than ElementId
                // falls through to Otro, as does a logged exception.
                Parameter pMat = elemento.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                if (pMat != null && pMat.HasValue && pMat.StorageType == StorageType.ElementId)
                    return MaterialClassById(elemento.Document, pMat.AsElementId());
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.GetString1457(), ex);
            }
            return ClaseMaterial.Otro;
        }
    }
}
