/*
 * Declares the electrical categories that the shared scanner counts. Each entry pairs a display
 * name, the Revit category name and id, and a partida code, description and unit with the ordered
 * column list for its sheet. ElementScannerBase.Escanear calls GetCategoriasDefinidas on each
 * scan, stamps every entry with Disciplina and counts its elements. ElementMapper then turns each
 * entry into a ScheduleConfig, adding grouping, count or level columns only where this list lacks
 * them.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    public class ElectricaScanner : ElementScannerBase
    {
        public ElectricaScanner(Document doc, ILogService logger) : base(doc, logger) { }

        public override DisciplinaType Disciplina => DisciplinaType.Electricas;

        /// <summary>
        /// Builds a fresh list on every call, so the counts that one scan writes into these entries
        /// never carry over to the next scan. The field order given here is the column order the
        /// mapper keeps.
        /// </summary>
        protected override List<CategoriaConfig> GetCategoriasDefinidas()
        {
            var list = new List<CategoriaConfig>();

            list.Add(Cat("Tableros y Equipos Electricos", "Electrical Equipment", -2001040,
                "09.01.01", "TABLEROS Y EQUIPOS ELECTRICOS", "und",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Texto("Mark", "Marca"), CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel")));

            // Linear runs use unit ml and add a Length measure after the count. They read the
            // level from Reference Level, which contains Level, so the mapper adds no second level
            // column.
            list.Add(Cat("Conduit / Tuberia Electrica", "Conduits", -2008132,
                "09.02.01", "CONDUIT / TUBERIA ELECTRICA", "ml",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Texto("Size", "Diametro"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"), CampoConfig.Cantidad(), CampoConfig.Medida("Length", "Longitud (m)", MagnitudTipo.Longitud),
                CampoConfig.Texto("Reference Level", "Nivel")));

            list.Add(Cat("Accesorios de Conduit", "Conduit Fittings", -2008128,
                "09.02.02", "ACCESORIOS DE CONDUIT", "und",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Texto("Size", "Diametro"), CampoConfig.Cantidad(),
                CampoConfig.Texto("Level", "Nivel")));

            list.Add(Cat("Bandejas Portacables", "Cable Trays", -2008130,
                "09.03.01", "BANDEJAS PORTACABLES", "ml",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Texto("Size", "Seccion"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"), CampoConfig.Cantidad(), CampoConfig.Medida("Length", "Longitud (m)", MagnitudTipo.Longitud),
                CampoConfig.Texto("Reference Level", "Nivel")));

            list.Add(Cat("Accesorios de Bandeja", "Cable Tray Fittings", -2008126,
                "09.03.02", "ACCESORIOS DE BANDEJA", "und",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Texto("Size", "Seccion"), CampoConfig.Cantidad(),
                CampoConfig.Texto("Level", "Nivel")));

            // Wires define no level field, so when no CJ location is requested ElementMapper
            // appends a Level column to this sheet.
            list.Add(Cat("Conductores / Cableado", "Wires", -2008039,
                "09.03.03", "CONDUCTORES / CABLEADO", "ml",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Cantidad(),
                CampoConfig.Medida("Length", "Longitud (m)", MagnitudTipo.Longitud)));

            // Shares its category id with the ceiling lighting entry below, so Escanear collects
            // these fixtures once and each entry narrows that shared list through its own
            // FiltroRevit. FilteredCollectorHelper.CumpleFiltro decides how the TELVIVIO_ORIGEN
            // expression is matched.
            list.Add(CatFiltrada("Luminarias", "Lighting Fixtures", -2001120, "TELVIVIO_ORIGEN|!*",
                "09.04.01", "LUMINARIAS", "und",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Texto("Mark", "Marca"), CampoConfig.Cantidad(),
                CampoConfig.Texto("Level", "Nivel")));

            // Iluminación integrada al cielo plafón.
            list.Add(Origen("Cielo Plafon — Iluminacion", "Lighting Fixtures", -2001120, "CIELO_PLAFON",
                "09.04.04", "ILUMINACION INTEGRADA AL CIELO PLAFON", "und",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("TELVIVIO_DESCRIPCION", "Pieza"),
                CampoConfig.Piezas("TELVIVIO_CANTIDAD", "Piezas"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("TELVIVIO_LONGITUD", "Longitud (m)", MagnitudTipo.Longitud)));

            // Device and fixture entries have no Mark column; their sheets list only partida,
            // family and type, count and level.
            list.Add(Cat("Dispositivos de Iluminacion", "Lighting Devices", -2008087,
                "09.04.02", "DISPOSITIVOS DE ILUMINACION", "und",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel")));

            list.Add(Cat("Tomacorrientes e Interruptores", "Electrical Fixtures", -2001060,
                "09.04.03", "TOMACORRIENTES E INTERRUPTORES", "und",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel")));

            return list;
        }
    }
}
