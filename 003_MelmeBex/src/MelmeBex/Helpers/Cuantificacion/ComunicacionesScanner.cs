/*
 * Defines the scanner for communications and electronic security as a fixed table of five
 * categories. Data, communication and telephone devices fall under items 11.02.01 to 11.02.03, and
 * security and nurse call devices fall under 11.03.01 and 11.03.02. All five are counted in "und".
 * The class holds no state and adds no scanning logic. It gives ElementScannerBase the discipline
 * value and the list from its override, and forwards the document and logger at construction.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Scanner de Comunicaciones y Seguridad Electrónica.
    /// Clasifica por PARTIDA NORMATIVA con la unidad de cada categoría.
    /// </summary>
    public class ComunicacionesScanner : ElementScannerBase
    {
        /// <summary>
        /// Forwards the document and logger unchanged; the class keeps no fields of its own.
        /// </summary>
        public ComunicacionesScanner(Document doc, ILogService logger) : base(doc, logger) { }

        /// <summary>
        /// Tags everything this scanner yields as Comunicaciones, the same way
        /// ContraIncendioScanner reports ContraIncendio.
        /// </summary>
        public override DisciplinaType Disciplina => DisciplinaType.Comunicaciones;

        protected override List<CategoriaConfig> GetCategoriasDefinidas()
        {
            // A new list is built on every call. Each entry passes a Spanish name, an English
            // category label, the built-in category, the item code, its description and its unit,
            // then the fields in column order. The telephone and nurse call entries carry no Mark
            // field, so their tables have one column fewer.
            return new List<CategoriaConfig>
            {
                // 11.02.xx → Partida modelada. Cada una con su unidad de medida.
                Cat("Dispositivos de Data", "Data Devices", (int)BuiltInCategory.OST_DataDevices,
                    "11.02.01", "DISPOSITIVOS DE DATA / RED ESTRUCTURADA", "und",
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Texto("Mark", "Marca"),
                    CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel")),

                Cat("Dispositivos de Comunicacion", "Communication Devices", (int)BuiltInCategory.OST_CommunicationDevices,
                    "11.02.02", "DISPOSITIVOS DE COMUNICACION", "und",
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Texto("Mark", "Marca"),
                    CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel")),

                Cat("Dispositivos de Telefonia", "Telephone Devices", (int)BuiltInCategory.OST_TelephoneDevices,
                    "11.02.03", "DISPOSITIVOS DE TELEFONIA", "und",
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel")),

                Cat("Seguridad Electronica", "Security Devices", (int)BuiltInCategory.OST_SecurityDevices,
                    "11.03.01", "SEGURIDAD ELECTRONICA / CCTV", "und",
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Texto("Mark", "Marca"),
                    CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel")),

                Cat("Llamada de Enfermeria", "Nurse Call Devices", (int)BuiltInCategory.OST_NurseCallDevices,
                    "11.03.02", "SISTEMA DE LLAMADA DE ENFERMERIA", "und",
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel")),
            };
        }
    }
}
