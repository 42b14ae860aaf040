/*
 * Builds the fixed catalogue of CAD export profiles. Each profile combines a target, a file
 * format, a DWG version, a unit, a layer-mapping strategy, a colour-mapping strategy and a
 * paper-space flag, and DisplayOrder numbers them 1 to 10. Callers read the whole set through
 * GetAllPresets and identify a profile by its string Id.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.expCAD
{
    /// <summary>
    /// Factory de presets de exportación para CAD.
    /// Define los perfiles predefinidos disponibles en el sistema.
    /// </summary>
    public static class ExportPresetFactory
    {
        /// <summary>
        /// Retorna la lista completa de presets disponibles.
        /// </summary>
        public static List<ExportPreset> GetAllPresets()
        {
            // Creates a new list and new preset objects on every call, so a caller can change what
            // it gets without affecting later calls. The first six profiles share one target and
            // use paper space. The last four share the other target, turn paper space off and set
            // IncludeCivil3DData. All use the 2018 version except the legacy profile, which
            // includes the DXF profile.
            return new List<ExportPreset>
            {
                new ExportPreset {
                    // Ids are lowercase strings with underscores and are all distinct. Units are
                    // metres except for one profile in feet and two in millimetres. Colour mapping
                    // is preserved, by layer, or black and white, depending on the profile.
                    Id = "autocad_standard",
                    Name = "AutoCAD — Estándar",
                    Description = "Exportación estándar DWG 2018 con capas por categoría de Revit. Compatible con AutoCAD 2018+.",
                    Target = ExportTarget.AutoCAD,
                    Format = ExportFormat.DWG,
                    Version = DwgVersion.AutoCAD2018,
                    Unit = ExportUnit.Meters,
                    LayerMapping = LayerMappingStrategy.ByCategory,
                    ColorMapping = ColorMappingStrategy.PreserveRevitColors,
                    UsePaperSpace = true,
                    DisplayOrder = 1
                },
                new ExportPreset {
                    Id = "autocad_aia",
                    Name = "AutoCAD — AIA Layer Standard",
                    Description = "Exportación con convención de capas AIA (American Institute of Architects). Ideal para proyectos norteamericanos.",
                    Target = ExportTarget.AutoCAD,
                    Format = ExportFormat.DWG,
                    Version = DwgVersion.AutoCAD2018,
                    Unit = ExportUnit.Feet,
                    LayerMapping = LayerMappingStrategy.AIA,
                    ColorMapping = ColorMappingStrategy.ByLayer,
                    UsePaperSpace = true,
                    DisplayOrder = 2
                },
                new ExportPreset {
                    Id = "autocad_iso",
                    Name = "AutoCAD — ISO 13567",
                    Description = "Exportación con nomenclatura de capas ISO 13567 internacional. Uso en proyectos europeos y globales.",
                    Target = ExportTarget.AutoCAD,
                    Format = ExportFormat.DWG,
                    Version = DwgVersion.AutoCAD2018,
                    Unit = ExportUnit.Millimeters,
                    LayerMapping = LayerMappingStrategy.ISO13567,
                    ColorMapping = ColorMappingStrategy.ByLayer,
                    UsePaperSpace = true,
                    DisplayOrder = 3
                },
                new ExportPreset {
                    Id = "autocad_bw_print",
                    Name = "AutoCAD — Blanco y Negro (Impresión)",
                    Description = "Exportación optimizada para impresión: todo en blanco y negro, líneas finas.",
                    Target = ExportTarget.AutoCAD,
                    Format = ExportFormat.DWG,
                    Version = DwgVersion.AutoCAD2018,
                    Unit = ExportUnit.Meters,
                    LayerMapping = LayerMappingStrategy.ByCategory,
                    ColorMapping = ColorMappingStrategy.BlackAndWhite,
                    UsePaperSpace = true,
                    DisplayOrder = 4
                },
                new ExportPreset {
                    Id = "autocad_legacy_2010",
                    Name = "AutoCAD — Legacy (2010)",
                    Description = "Exportación DWG 2010 para máxima compatibilidad con versiones antiguas de AutoCAD.",
                    Target = ExportTarget.AutoCAD,
                    Format = ExportFormat.DWG,
                    Version = DwgVersion.AutoCAD2010,
                    Unit = ExportUnit.Meters,
                    LayerMapping = LayerMappingStrategy.ByCategory,
                    ColorMapping = ColorMappingStrategy.PreserveRevitColors,
                    UsePaperSpace = true,
                    DisplayOrder = 5
                },
                new ExportPreset {
                    Id = "autocad_dxf",
                    Name = "AutoCAD — DXF Intercambio",
                    Description = "Exportación DXF para intercambio universal. Compatible con cualquier software CAD.",
                    Target = ExportTarget.AutoCAD,
                    Format = ExportFormat.DXF,
                    Version = DwgVersion.AutoCAD2018,
                    Unit = ExportUnit.Meters,
                    LayerMapping = LayerMappingStrategy.ByCategory,
                    ColorMapping = ColorMappingStrategy.PreserveRevitColors,
                    UsePaperSpace = true,
                    DisplayOrder = 6
                },
                new ExportPreset {
                    Id = "civil3d_standard",
                    Name = "Civil 3D — Estándar",
                    Description = "Exportación optimizada para Civil 3D con datos de topografía y alineamientos. DWG 2018.",
                    Target = ExportTarget.Civil3D,
                    Format = ExportFormat.DWG,
                    Version = DwgVersion.AutoCAD2018,
                    Unit = ExportUnit.Meters,
                    LayerMapping = LayerMappingStrategy.ByCategory,
                    ColorMapping = ColorMappingStrategy.PreserveRevitColors,
                    UsePaperSpace = false,
                    IncludeCivil3DData = true,
                    DisplayOrder = 7
                },
                new ExportPreset {
                    Id = "civil3d_topography",
                    Name = "Civil 3D — Topografía",
                    Description = "Exportación enfocada en superficies topográficas y curvas de nivel para Civil 3D.",
                    Target = ExportTarget.Civil3D,
                    Format = ExportFormat.DWG,
                    Version = DwgVersion.AutoCAD2018,
                    Unit = ExportUnit.Meters,
                    LayerMapping = LayerMappingStrategy.ByCategory,
                    ColorMapping = ColorMappingStrategy.ByLayer,
                    UsePaperSpace = false,
                    IncludeCivil3DData = true,
                    DisplayOrder = 8
                },
                new ExportPreset {
                    Id = "civil3d_site_plan",
                    Name = "Civil 3D — Plano de Obra",
                    Description = "Exportación de plano de sitio/obra con ejes, niveles y elementos estructurales para coordinación en Civil 3D.",
                    Target = ExportTarget.Civil3D,
                    Format = ExportFormat.DWG,
                    Version = DwgVersion.AutoCAD2018,
                    Unit = ExportUnit.Meters,
                    LayerMapping = LayerMappingStrategy.ISO13567,
                    ColorMapping = ColorMappingStrategy.ByLayer,
                    UsePaperSpace = false,
                    IncludeCivil3DData = true,
                    DisplayOrder = 9
                },
                new ExportPreset {
                    Id = "civil3d_mm",
                    Name = "Civil 3D — Milímetros",
                    Description = "Exportación en milímetros para proyectos de ingeniería civil con alta precisión dimensional.",
                    Target = ExportTarget.Civil3D,
                    Format = ExportFormat.DWG,
                    Version = DwgVersion.AutoCAD2018,
                    Unit = ExportUnit.Millimeters,
                    LayerMapping = LayerMappingStrategy.ByCategory,
                    ColorMapping = ColorMappingStrategy.PreserveRevitColors,
                    UsePaperSpace = false,
                    IncludeCivil3DData = true,
                    DisplayOrder = 10
                }
            };
        }
    }
}
