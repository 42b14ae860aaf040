/*
 * Defines the landscaping and topography categories that the scanner base class reports for the
 * Paisajismo discipline. Each entry ties a Revit built-in category to a display name, an item
 * code, a heading, a unit string and the columns to show. Every category shares a TELVIVIO_PARTIDA
 * text column, grouping by family and type, and a count, and then adds its own measurements or a
 * level column.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Scanner para paisajismo y topografia.
    /// </summary>
    public class PaisajismoScanner : ElementScannerBase
    {
        /// <summary>
        /// The document and logger go straight to ElementScannerBase; this class keeps no state of
        /// its own.
        /// </summary>
        public PaisajismoScanner(Document doc, ILogService logger) : base(doc, logger) { }

        public override DisciplinaType Disciplina => DisciplinaType.Paisajismo;

        /// <summary>
        /// Planting and parking are counted in und with a level column. Site, roads, topography and
        /// toposolid use m2, where roads add length and toposolid adds volume and a thickness
        /// section in millimetres. Item codes run 13.01 to 13.03.
        /// </summary>
        protected override List<CategoriaConfig> GetCategoriasDefinidas() => new()
        {
            Cat("Plantas y Arboles", "Planting", (int)BuiltInCategory.OST_Planting, "13.01.02", "PLANTAS Y ARBOLES", "und",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"), CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel")),
            Cat("Componentes de Sitio", "Site", (int)BuiltInCategory.OST_Site, "13.02.01", "COMPONENTES DE SITIO", "m2",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"), CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Cantidad(), CampoConfig.Medida("Area", "Area (m2)", MagnitudTipo.Area)),
            Cat("Vias y Pavimentos", "Roads", (int)BuiltInCategory.OST_Roads, "13.02.02", "VIAS Y PAVIMENTOS EXTERIORES", "m2",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"), CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Cantidad(), CampoConfig.Medida("Area", "Area (m2)", MagnitudTipo.Area),
                CampoConfig.Medida("Length", "Longitud (m)", MagnitudTipo.Longitud)),
            Cat("Estacionamientos", "Parking", (int)BuiltInCategory.OST_Parking, "13.02.03", "ESTACIONAMIENTOS", "und",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"), CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel")),
            Cat("Topografia", "Topography", (int)BuiltInCategory.OST_Topography, "13.03.01", "TOPOGRAFIA / MOVIMIENTO DE TIERRAS", "m2",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"), CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Cantidad(), CampoConfig.Medida("Projected Area", "Area Proyectada (m2)", MagnitudTipo.Area)),
            Cat("Toposolido", "Toposolid", (int)BuiltInCategory.OST_Toposolid, "13.03.02", "TOPOSOLIDO", "m2",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"), CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Cantidad(), CampoConfig.Medida("Area", "Area (m2)", MagnitudTipo.Area),
                CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen), CampoConfig.Seccion("Thickness", "Espesor (mm)")),
        };
    }
}
