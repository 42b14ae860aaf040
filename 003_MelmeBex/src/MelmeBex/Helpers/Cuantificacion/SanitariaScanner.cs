/*
 * Gives the plumbing (Sanitarias) discipline its list of categories to scan, passing the document
 * and logger unchanged to ElementScannerBase. Each entry pairs a Spanish display name and the
 * English category name with a category id, a partida code, a heading, a unit and the schedule
 * fields. TELVIVIO_PARTIDA and TELVIVIO_MATERIAL are shared parameters that ParameterDefinitions creates
 * and binds, so they hold values only after CrearParametros has run.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    public class SanitariaScanner : ElementScannerBase
    {
        public SanitariaScanner(Document doc, ILogService logger) : base(doc, logger) { }

        /// <summary>
        /// Tags this scanner as Sanitarias, telling it apart from scanners for other disciplines.
        /// </summary>
        public override DisciplinaType Disciplina => DisciplinaType.Sanitarias;

        /// <summary>
        /// Builds a new list on each call; the order added below is the order of the entries.
        /// </summary>
        protected override List<CategoriaConfig> GetCategoriasDefinidas()
        {
            var cats = new List<CategoriaConfig>();

            // Only the two pipe categories use CatFiltrada with the "Sistema|!ContraIncendio"
            // filter string; the rest use Cat, which takes no filter. Pipes are measured in ml
            // through the Length field, grouped by System Type and Size, and only rigid pipe shows
            // TELVIVIO_MATERIAL.
            cats.Add(CatFiltrada("Tuberia Sanitaria",    "Pipes",         (int)BuiltInCategory.OST_PipeCurves, "Sistema|!ContraIncendio", "08.01.01", "TUBERIA SANITARIA", "ml", new[]{ CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"), CampoConfig.Agrupacion("System Type", "Sistema"), CampoConfig.Agrupacion("Size", "Diametro"), CampoConfig.Clave("Family and Type", "Familia y Tipo"), CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"), CampoConfig.Cantidad(), CampoConfig.Medida("Length", "Longitud (m)", MagnitudTipo.Longitud), CampoConfig.Texto("Reference Level", "Nivel") }));
            cats.Add(CatFiltrada("Tuberia Flexible",     "Flex Pipes",    (int)BuiltInCategory.OST_FlexPipeCurves, "Sistema|!ContraIncendio", "08.01.02", "TUBERIA FLEXIBLE", "ml", new[]{ CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"), CampoConfig.Agrupacion("System Type", "Sistema"), CampoConfig.Agrupacion("Size", "Diametro"), CampoConfig.Clave("Family and Type", "Familia y Tipo"), CampoConfig.Cantidad(), CampoConfig.Medida("Length", "Longitud (m)", MagnitudTipo.Longitud), CampoConfig.Texto("Reference Level", "Nivel") }));
            // Fittings, valves and fixtures are counted in und with Cantidad and no length
            // measure. They read "Level", while pipes read "Reference Level".
            cats.Add(Cat("Accesorios de Tuberia",  "Pipe Fittings",        (int)BuiltInCategory.OST_PipeFitting,      "08.02.01", "ACCESORIOS DE TUBERIA", "und", new[]{ CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"), CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Texto("Size", "Diametro"), CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel") }));
            cats.Add(Cat("Valvulas y Accesorios",  "Pipe Accessories",     (int)BuiltInCategory.OST_PipeAccessory,    "08.02.02", "VALVULAS Y ACCESORIOS", "und", new[]{ CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"), CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Texto("Size", "Diametro"), CampoConfig.Texto("Mark", "Marca"), CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel") }));
            // Insulation is measured in ml by length and shows Thickness through Seccion. Unlike
            // the other entries, it has no level field.
            cats.Add(Cat("Aislamiento de Tuberia", "Pipe Insulations",     (int)BuiltInCategory.OST_PipeInsulations,  "08.02.03", "AISLAMIENTO DE TUBERIA", "ml", new[]{ CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"), CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Cantidad(), CampoConfig.Medida("Length", "Longitud (m)", MagnitudTipo.Longitud), CampoConfig.Seccion("Thickness", "Espesor (mm)") }));
            cats.Add(Cat("Aparatos Sanitarios",    "Plumbing Fixtures",    (int)BuiltInCategory.OST_PlumbingFixtures, "08.03.01", "APARATOS SANITARIOS", "und", new[]{ CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"), CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Texto("Mark", "Marca"), CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel") }));
            // Passes the raw id -2008234 instead of a BuiltInCategory member. The same value is in
            // CategoriasCuantificables, so the TELVIVIO_ parameters get bound to this category.
            cats.Add(Cat("Equipos Sanitarios",     "Plumbing Equipment",   -2008234,                                  "08.04.01", "EQUIPOS SANITARIOS", "und", new[]{ CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"), CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"), CampoConfig.Texto("Mark", "Marca"), CampoConfig.Cantidad(), CampoConfig.Texto("Level", "Nivel") }));

            return cats;
        }
    }
}
