/*
 * Declares the mechanical (HVAC) takeoff setup as fixed data: eight duct, air terminal, equipment
 * and control device categories. Each category has a cost item code, a measurement unit and the
 * fields to report, in order. The class overrides only the discipline and the category list. It
 * keeps no state of its own, because the document and logger go straight to the ElementScannerBase
 * constructor.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    public class MecanicaScanner : ElementScannerBase
    {
        public MecanicaScanner(Document doc, ILogService logger) : base(doc, logger) { }
        public override DisciplinaType Disciplina => DisciplinaType.Mecanica;

        /// <summary>
        /// Builds a new list on every call, so a caller that changes the returned list does not
        /// affect later calls. Each Cat call takes a Spanish label, an English category name, a
        /// negative integer, an item code, an upper-case item description, a unit, and then the
        /// field configs in report order.
        /// </summary>
        protected override List<CategoriaConfig> GetCategoriasDefinidas()
        {
            // Item codes group the rows: 10.01.01 to 10.01.05 cover ducts, flex ducts, fittings,
            // accessories and insulation; 10.02.01 covers air terminals; 10.03.01 and 10.03.02
            // cover equipment and control devices. Rigid ducts and insulation use m2, flex duct
            // uses ml with only a Length measure, and the rest use und. Every category starts with
            // TELVIVIO_PARTIDA and passes Family and Type through CampoConfig.Agrupacion. Duct runs
            // read Reference Level while other counted items read Level, and insulation reports
            // Thickness through CampoConfig.Seccion.
            return new List<CategoriaConfig>
            {
                Cat("Ductos de Aire", "Ducts", -2008000, "10.01.01", "DUCTOS DE AIRE", "m2",
                    CampoConfig.Texto("TELVIVIO_PARTIDA","Partida"),
                    CampoConfig.Agrupacion("Family and Type","Familia y Tipo"),
                    CampoConfig.Texto("System Type","Sistema"),
                    CampoConfig.Texto("Size","Seccion"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL","Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("Length","Longitud (m)",MagnitudTipo.Longitud),
                    CampoConfig.Medida("Area","Area (m2)",MagnitudTipo.Area),
                    CampoConfig.Texto("Reference Level","Nivel")),

                Cat("Ducto Flexible", "Flex Ducts", -2008020, "10.01.02", "DUCTO FLEXIBLE", "ml",
                    CampoConfig.Texto("TELVIVIO_PARTIDA","Partida"),
                    CampoConfig.Agrupacion("Family and Type","Familia y Tipo"),
                    CampoConfig.Texto("Size","Seccion"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("Length","Longitud (m)",MagnitudTipo.Longitud),
                    CampoConfig.Texto("Reference Level","Nivel")),

                Cat("Accesorios de Ducto", "Duct Fittings", -2008010, "10.01.03", "ACCESORIOS DE DUCTO", "und",
                    CampoConfig.Texto("TELVIVIO_PARTIDA","Partida"),
                    CampoConfig.Agrupacion("Family and Type","Familia y Tipo"),
                    CampoConfig.Texto("Size","Seccion"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Texto("Level","Nivel")),

                Cat("Accesorios Mecanicos de Ducto", "Duct Accessories", -2008016, "10.01.04", "ACCESORIOS MECANICOS DE DUCTO", "und",
                    CampoConfig.Texto("TELVIVIO_PARTIDA","Partida"),
                    CampoConfig.Agrupacion("Family and Type","Familia y Tipo"),
                    CampoConfig.Texto("Mark","Marca"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Texto("Level","Nivel")),

                Cat("Aislamiento de Ductos", "Duct Insulations", -2008123, "10.01.05", "AISLAMIENTO DE DUCTOS", "m2",
                    CampoConfig.Texto("TELVIVIO_PARTIDA","Partida"),
                    CampoConfig.Agrupacion("Family and Type","Familia y Tipo"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("Area","Area (m2)",MagnitudTipo.Area),
                    CampoConfig.Seccion("Thickness","Espesor (mm)")),

                Cat("Difusores y Rejillas", "Air Terminals", -2008013, "10.02.01", "DIFUSORES Y REJILLAS", "und",
                    CampoConfig.Texto("TELVIVIO_PARTIDA","Partida"),
                    CampoConfig.Agrupacion("Family and Type","Familia y Tipo"),
                    CampoConfig.Texto("Size","Seccion"),
                    CampoConfig.Texto("Mark","Marca"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Texto("Level","Nivel")),

                Cat("Equipos Mecanicos HVAC", "Mechanical Equipment", -2001140, "10.03.01", "EQUIPOS MECANICOS HVAC", "und",
                    CampoConfig.Texto("TELVIVIO_PARTIDA","Partida"),
                    CampoConfig.Agrupacion("Family and Type","Familia y Tipo"),
                    CampoConfig.Texto("Mark","Marca"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Texto("Level","Nivel")),

                Cat("Dispositivos de Control HVAC", "Mechanical Control Devices", -2008232, "10.03.02", "DISPOSITIVOS DE CONTROL HVAC", "und",
                    CampoConfig.Texto("TELVIVIO_PARTIDA","Partida"),
                    CampoConfig.Agrupacion("Family and Type","Familia y Tipo"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Texto("Level","Nivel")),
            };
        }
    }
}
