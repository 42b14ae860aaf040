/*
 * Defines the fire-protection scanner as a table of three categories: sprinklers and fire alarm
 * devices counted in "und", and pipe curves measured in "ml". Only the pipe entry is built through
 * CatFiltrada, with the text "Sistema|ContraIncendio". That makes it the one entry that does not
 * take every element of its built-in category.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Scanner de Sistemas Contra Incendio.
    /// Clasifica por PARTIDA NORMATIVA.
    /// </summary>
    public class ContraIncendioScanner : ElementScannerBase
    {
        /// <summary>
        /// Forwards the document and logger to the base class; the class keeps no state of its own.
        /// </summary>
        public ContraIncendioScanner(Document doc, ILogService logger) : base(doc, logger) { }

        public override DisciplinaType Disciplina => DisciplinaType.ContraIncendio;

        protected override List<CategoriaConfig> GetCategoriasDefinidas()
        {
            // The pipe entry differs from the device entries. It groups by System Type and Size,
            // keys on Family and Type, and adds TELVIVIO_MATERIAL and a Length field marked as a
            // Longitud magnitude. It also reads Reference Level rather than Level.
            return new List<CategoriaConfig>
            {
                // 12 Rociadores: partida en unidades
                Cat("Rociadores (Sprinklers)", "Sprinklers", (int)BuiltInCategory.OST_Sprinklers,
                    "12.01.01", "ROCIADORES AUTOMATICOS (SPRINKLERS)", "und",
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Texto("Mark", "Marca"),
                    CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel")),

                // Solo sistemas ContraIncendio.
                CatFiltrada("Tuberia Contraincendio", "Pipes", (int)BuiltInCategory.OST_PipeCurves,
                    "Sistema|ContraIncendio", "12.01.02", "TUBERIA CONTRAINCENDIO", "ml",
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("System Type", "Sistema"), CampoConfig.Agrupacion("Size", "Diametro"),
                    CampoConfig.Clave("Family and Type", "Familia y Tipo"), CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("Length", "Longitud (m)", MagnitudTipo.Longitud),
                    CampoConfig.Texto("Reference Level", "Nivel")),

                // 12.02 Sistema de Detección
                Cat("Deteccion y Alarma", "Fire Alarm Devices", (int)BuiltInCategory.OST_FireAlarmDevices,
                    "12.02.01", "DETECCION Y ALARMA CONTRAINCENDIO", "und",
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Texto("Mark", "Marca"),
                    CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel")),
            };
        }
    }
}
