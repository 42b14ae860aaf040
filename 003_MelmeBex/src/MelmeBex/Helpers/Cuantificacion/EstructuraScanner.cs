/*
 * Builds the list of takeoff categories for the structural discipline. Each entry names a Revit
 * category, an optional parameter filter, a cost item code, a description, a unit, and the ordered
 * columns of its table. The list runs from building concrete and steel through reinforcement,
 * timber, metal and face-based formwork, slab fillers, cover spacers, shed steel and earthworks.
 * GetCategoriasDefinidas is the only override that produces the list. It calls private static
 * builders for the families of entries that repeat with one varying key. All of them funnel into
 * the base class's Cat, CatFiltrada or Origen factories.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Especialidad de estructuras: concreto, acero, encofrado y refuerzo.
    /// </summary>
    public class EstructuraScanner : Helpers.Cuantificacion.ElementScannerBase
    {
        /// <summary>Las naves no son del edificio.</summary>
        private const string SinNaves = "DRAW_ELEMENTO|!^NAVE_";

        /// <summary>Excluye los elementos que llevan origen.</summary>
        private const string SinOrigen = "TELVIVIO_ORIGEN|!*";

        /// <summary>
        /// Holds no state of its own; the document and logger go straight to the base scanner,
        /// which is where the categories built below are used.
        /// </summary>
        public EstructuraScanner(Autodesk.Revit.DB.Document doc, ILogService logger)
            : base(doc, logger) { }

        /// <summary>
        /// Tags every category produced by this scanner as structural work.
        /// </summary>
        public override DisciplinaType Disciplina => DisciplinaType.Estructura;

        /// <summary>
        /// Returns a fresh list on every call, so callers may change it without affecting later
        /// scans.
        /// </summary>
        protected override List<CategoriaConfig> GetCategoriasDefinidas()
        {
            // Every entry below starts with TELVIVIO_PARTIDA as its first column, then exactly one
            // Agrupacion column, and contains exactly one Cantidad column. New entries should keep
            // that shape so their tables line up with the rest.
            var cats = new List<CategoriaConfig>();

            // ── Estructura ───────────────────────────────────────
            cats.Add(CatFiltrada("Columnas Estructurales", "Structural Columns",
                (int)BuiltInCategory.OST_StructuralColumns, SinNaves,
                "03.02.01", "CONCRETO EN COLUMNAS", "m3",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Texto("Mark", "Marca"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Texto("Column Location Mark", "Ubicacion (Eje)"),
                CampoConfig.Medida("Column Length", "Longitud (m)", MagnitudTipo.Longitud),
                CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen),
                CampoConfig.Texto("Base Level", "Nivel Base"),
                CampoConfig.Texto("Top Level", "Nivel Superior")));

            // Beams and bracing both read OST_StructuralFraming and are told apart only by
            // Structural Usage. The filter conditions are joined with ';', so this line adds the
            // shed exclusion to the usage condition. Here it yields "Structural
            // Usage|!Bracing;DRAW_ELEMENTO|!^NAVE_".
            cats.Add(CatFiltrada("Vigas Estructurales", "Structural Framing",
                (int)BuiltInCategory.OST_StructuralFraming,
                "Structural Usage|!Bracing;" + SinNaves,
                "03.03.01", "CONCRETO EN VIGAS", "m3",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Texto("Mark", "Marca"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("Cut Length", "Longitud de Corte (m)", MagnitudTipo.Longitud),
                CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen),
                CampoConfig.Texto("Reference Level", "Nivel de Referencia"),
                CampoConfig.Texto("Structural Usage", "Uso Estructural")));

            // This is the counterpart of the beam entry above: the same usage condition is written
            // without the '!' prefix. Changing one of the two strings without the other can drop
            // framing members from both tables or count them in both.
            cats.Add(CatFiltrada("Arriostramientos", "Structural Framing",
                (int)BuiltInCategory.OST_StructuralFraming,
                "Structural Usage|Bracing;" + SinNaves,
                "03.05.03", "ARRIOSTRAMIENTOS METALICOS", "kg",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Texto("Mark", "Marca"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("Cut Length", "Longitud de Corte (m)", MagnitudTipo.Longitud),
                CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen),
                CampoConfig.Texto("Reference Level", "Nivel de Referencia")));

            // Uses Cat instead of CatFiltrada, so no parameter filter is passed and every beam
            // system of the category is taken, measured in m2.
            cats.Add(Cat("Sistemas de Viguetas", "Structural Beam Systems",
                (int)BuiltInCategory.OST_StructuralFramingSystem,
                "03.03.02", "SISTEMA DE VIGUETAS", "m2",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Cantidad(),
                CampoConfig.Texto("Reference Level", "Nivel de Referencia")));

            // Las cerchas y las armaduras son los objetos del sistema
            // OST_StructuralTruss; no forman parte de las vigas.
            cats.Add(Cat("Cerchas", "Structural Trusses",
                (int)BuiltInCategory.OST_StructuralTruss,
                "03.05.01", "CERCHAS Y ARMADURAS METALICAS", "kg",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Texto("Mark", "Marca"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("Span", "Luz (m)", MagnitudTipo.Longitud),
                CampoConfig.Texto("Reference Level", "Nivel de Referencia")));

            // The filter here is SinNaves and SinOrigen joined by ';', with the first half written
            // out literally. Stiffeners and connections share their categories with the Acoplador
            // and Naves entries further down, which select by those same keys.
            cats.Add(CatFiltrada("Rigidizadores", "Structural Stiffeners",
                (int)BuiltInCategory.OST_StructuralStiffener,
                "DRAW_ELEMENTO|!^NAVE_;" + SinOrigen,
                "03.05.04", "RIGIDIZADORES METALICOS", "kg",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen)));

            // Connections are counted in units ("und"), so besides the grouping and mark only the
            // Cantidad column is produced.
            cats.Add(CatFiltrada("Conexiones Estructurales", "Structural Connections",
                (int)BuiltInCategory.OST_StructConnections,
                "DRAW_ELEMENTO|!^NAVE_;" + SinOrigen,
                "03.05.05", "CONEXIONES ESTRUCTURALES", "und",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Texto("Mark", "Marca"),
                CampoConfig.Cantidad()));

            // ── Cimentaciones ────────────────────────────────────
            cats.Add(Cat("Cimentaciones", "Structural Foundations",
                (int)BuiltInCategory.OST_StructuralFoundation,
                "03.01.01", "CONCRETO EN CIMENTACIONES", "m3",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Texto("Mark", "Marca"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Dimension("Width", "Ancho (m)", MagnitudTipo.Longitud),
                CampoConfig.Dimension("Length", "Largo (m)", MagnitudTipo.Longitud),
                CampoConfig.Seccion("Thickness", "Peralte (mm)"),
                CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen),
                CampoConfig.Texto("Level", "Nivel"),
                CampoConfig.Dimension("Elevation at Bottom", "Cota Fondo (m)", MagnitudTipo.Longitud)));

            // Structural floors are kept only when Structural is Yes and TELVIVIO_ENCOFRADO is '!*'.
            // The Encofra entries for OST_Floors below select on that same parameter with a
            // specific key. This keeps face-based formwork elements out of the slab concrete
            // table.
            cats.Add(CatFiltrada("Losas Estructurales", "Floors",
                (int)BuiltInCategory.OST_Floors,
                "Structural|Yes;TELVIVIO_ENCOFRADO|!*",
                "03.03.03", "CONCRETO EN LOSAS", "m3",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Texto("Mark", "Marca"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("Area", "Area (m2)", MagnitudTipo.Area),
                CampoConfig.Medida("Perimeter", "Perimetro (m)", MagnitudTipo.Longitud),
                CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen),
                CampoConfig.Seccion("Thickness", "Espesor (mm)"),
                CampoConfig.Texto("Level", "Nivel")));

            // Walls use the same pair of conditions as slabs. Thickness is read from the wall's
            // Width parameter and shown in millimetres through Seccion.
            cats.Add(CatFiltrada("Placas / Muros Estructurales", "Walls",
                (int)BuiltInCategory.OST_Walls,
                "Structural|Yes;TELVIVIO_ENCOFRADO|!*",
                "03.02.02", "CONCRETO EN PLACAS Y MUROS ESTRUCTURALES", "m3",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Texto("Mark", "Marca"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Seccion("Width", "Espesor (mm)"),
                CampoConfig.Medida("Length", "Longitud (m)", MagnitudTipo.Longitud),
                CampoConfig.Medida("Area", "Area (m2)", MagnitudTipo.Area),
                CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen),
                CampoConfig.Texto("Base Constraint", "Restriccion Base"),
                CampoConfig.Texto("Top Constraint", "Restriccion Superior")));

            // ── Escalera y rampa ─────────────────────────────────
            cats.Add(Cat("Escaleras", "Stairs",
                (int)BuiltInCategory.OST_Stairs,
                "03.04.01", "CONCRETO EN ESCALERAS", "m3",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Texto("Mark", "Marca"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Dimension("Actual Tread Depth", "Huella (m)", MagnitudTipo.Longitud),
                CampoConfig.Dimension("Actual Riser Height", "Contrahuella (m)", MagnitudTipo.Longitud),
                CampoConfig.Texto("Actual Number of Risers", "N Contrahuellas"),
                CampoConfig.Medida("TELVIVIO_VOLUMEN", "Volumen (m3)", MagnitudTipo.Volumen),
                CampoConfig.Texto("Base Level", "Nivel Base"),
                CampoConfig.Texto("Top Level", "Nivel Superior")));

            // Slope is the only column in this file measured with MagnitudTipo.Angulo; every other
            // dimension is a length.
            cats.Add(Cat("Rampas", "Ramps",
                (int)BuiltInCategory.OST_Ramps,
                "03.04.02", "CONCRETO EN RAMPAS", "m3",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Texto("Mark", "Marca"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Dimension("Width", "Ancho (m)", MagnitudTipo.Longitud),
                CampoConfig.Dimension("Slope", "Pendiente", MagnitudTipo.Angulo),
                CampoConfig.Texto("Base Level", "Nivel Base")));

            // ── Armadura de acero ────────────────────────────────
            cats.Add(Cat("Armadura — Barras de Refuerzo", "Structural Rebar",
                (int)BuiltInCategory.OST_Rebar,
                "03.06.01", "ACERO DE REFUERZO EN BARRAS", "kg",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Rebar Bar Type", "Tipo de Barra"),
                CampoConfig.Seccion("Bar Diameter", "Diametro (mm)"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("Total Bar Length", "Longitud Total (m)", MagnitudTipo.Longitud),
                CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen),
                CampoConfig.Medida("TELVIVIO_PESO", "Peso (kg)", MagnitudTipo.Masa),
                CampoConfig.Texto("Host Mark", "Elemento Anfitrion"),
                CampoConfig.Texto("Partition", "Particion / Sector")));

            // Origen takes a key string ("AMARRE") in place of a filter expression, and the
            // tie-wire table groups rows by TELVIVIO_DESCRIPCION. Origen is called unqualified here
            // and as ElementScannerBase.Origen elsewhere; both reach the same base member.
            cats.Add(Origen("Armadura — Alambre de Amarre", "Generic Models",
                (int)BuiltInCategory.OST_GenericModel, "AMARRE", "03.06.02",
                "ALAMBRE NEGRO RECOCIDO PARA AMARRES", "kg",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("TELVIVIO_DESCRIPCION", "Amarre"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("TELVIVIO_LONGITUD", "Longitud de alambre (m)", MagnitudTipo.Longitud),
                CampoConfig.Medida("TELVIVIO_PESO", "Peso (kg)", MagnitudTipo.Masa)));

            // Couplers are split into three entries because they can sit in three different
            // categories. Each call builds its own folder with the same item code 03.06.05 and key
            // "ACOPLADOR". For example, Acoplador("conexiones", ...) gives "Armadura — Acopladores
            // Mecanicos (conexiones)".
            cats.Add(Acoplador("rigidizadores", (int)BuiltInCategory.OST_StructuralStiffener, "Structural Stiffeners"));
            cats.Add(Acoplador("conexiones", (int)BuiltInCategory.OST_StructConnections, "Structural Connections"));
            cats.Add(Acoplador("modelo generico", (int)BuiltInCategory.OST_GenericModel, "Generic Models"));

            // Wire diameters use Seccion, shown in millimetres, while the mesh quantity itself is
            // the Area column in m2.
            cats.Add(Cat("Armadura — Mallas Electrosoldadas", "Fabric Reinforcement",
                (int)BuiltInCategory.OST_FabricReinforcement,
                "03.06.03", "MALLA ELECTROSOLDADA", "m2",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("Area", "Area (m2)", MagnitudTipo.Area),
                CampoConfig.Seccion("Major Wire Diameter", "Diam. Principal (mm)"),
                CampoConfig.Seccion("Minor Wire Diameter", "Diam. Secundario (mm)"),
                CampoConfig.Texto("Host Mark", "Elemento Anfitrion")));

            // Shares item code 03.06.03 with the fabric sheets above, so both tables report under
            // the same cost item.
            cats.Add(Cat("Armadura — Areas de Malla", "Fabric Areas",
                (int)BuiltInCategory.OST_FabricAreas,
                "03.06.03", "MALLA ELECTROSOLDADA (AREAS)", "m2",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("Area", "Area (m2)", MagnitudTipo.Area)));

            // ── Encofrado ────────────────────────────────────────
            cats.Add(Encofrado("Zapatas", "ZAPATA", "03.01.02"));
            // Timber formwork gets one entry per element type, all in Generic Models. The key
            // becomes the DRAW_ELEMENTO filter value, for example
            // "DRAW_ELEMENTO|VIGA_CIMENTACION". The item code repeats the concrete sub-chapter of
            // that element, so formwork for columns sits under 03.02.
            cats.Add(Encofrado("Vigas de Cimentacion", "VIGA_CIMENTACION", "03.01.03"));
            cats.Add(Encofrado("Sobrecimientos", "SOBRECIMIENTO", "03.01.04"));
            cats.Add(Encofrado("Columnas", "COLUMNA", "03.02.03"));
            cats.Add(Encofrado("Placas y Muros", "MURO", "03.02.04"));
            cats.Add(Encofrado("Vigas", "VIGA", "03.03.04"));
            cats.Add(Encofrado("Losas", "LOSA", "03.03.05"));
            cats.Add(Encofrado("Escaleras", "ESCALERA", "03.04.03"));
            cats.Add(Encofrado("Rampas", "RAMPA", "03.04.04"));

            // Metal formwork repeats the same nine names and codes as the timber set. Its filter
            // value has METAL_ in front of the key, for example "DRAW_ELEMENTO|METAL_LOSA".
            cats.Add(EncofradoMetal("Zapatas", "ZAPATA", "03.01.02"));
            cats.Add(EncofradoMetal("Vigas de Cimentacion", "VIGA_CIMENTACION", "03.01.03"));
            cats.Add(EncofradoMetal("Sobrecimientos", "SOBRECIMIENTO", "03.01.04"));
            cats.Add(EncofradoMetal("Columnas", "COLUMNA", "03.02.03"));
            cats.Add(EncofradoMetal("Placas y Muros", "MURO", "03.02.04"));
            cats.Add(EncofradoMetal("Vigas", "VIGA", "03.03.04"));
            cats.Add(EncofradoMetal("Losas", "LOSA", "03.03.05"));
            cats.Add(EncofradoMetal("Escaleras", "ESCALERA", "03.04.03"));
            cats.Add(EncofradoMetal("Rampas", "RAMPA", "03.04.04"));

            // Face-based formwork is modelled as generic models. Its foundations key is
            // "CIMENTACION" rather than the "ZAPATA" used by the timber and metal sets. "Otros
            // Elementos" uses the chapter-level code 03.00.00 for faces whose host is none of the
            // listed types.
            cats.Add(Encofra("Zapatas", "CIMENTACION", "03.01.02", (int)BuiltInCategory.OST_GenericModel, "modelo generico"));
            cats.Add(Encofra("Columnas", "COLUMNA", "03.02.03", (int)BuiltInCategory.OST_GenericModel, "modelo generico"));
            cats.Add(Encofra("Placas y Muros", "MURO", "03.02.04", (int)BuiltInCategory.OST_GenericModel, "modelo generico"));
            cats.Add(Encofra("Vigas", "VIGA", "03.03.04", (int)BuiltInCategory.OST_GenericModel, "modelo generico"));
            cats.Add(Encofra("Losas", "LOSA", "03.03.05", (int)BuiltInCategory.OST_GenericModel, "modelo generico"));
            cats.Add(Encofra("Escaleras", "ESCALERA", "03.04.03", (int)BuiltInCategory.OST_GenericModel, "modelo generico"));
            cats.Add(Encofra("Otros Elementos", "ELEMENTO", "03.00.00", (int)BuiltInCategory.OST_GenericModel, "modelo generico"));

            // The same face-based entries are repeated for formwork elements modelled as walls.
            // Their TELVIVIO_ENCOFRADO filter matches the exclusion on the structural wall concrete
            // entry above.
            cats.Add(Encofra("Zapatas", "CIMENTACION", "03.01.02", (int)BuiltInCategory.OST_Walls, "muros"));
            cats.Add(Encofra("Columnas", "COLUMNA", "03.02.03", (int)BuiltInCategory.OST_Walls, "muros"));
            cats.Add(Encofra("Placas y Muros", "MURO", "03.02.04", (int)BuiltInCategory.OST_Walls, "muros"));
            cats.Add(Encofra("Vigas", "VIGA", "03.03.04", (int)BuiltInCategory.OST_Walls, "muros"));
            cats.Add(Encofra("Losas", "LOSA", "03.03.05", (int)BuiltInCategory.OST_Walls, "muros"));
            cats.Add(Encofra("Escaleras", "ESCALERA", "03.04.03", (int)BuiltInCategory.OST_Walls, "muros"));
            cats.Add(Encofra("Otros Elementos", "ELEMENTO", "03.00.00", (int)BuiltInCategory.OST_Walls, "muros"));

            // Formwork modelled as floors covers only beams, slabs, stairs and other elements, so
            // there are no foundation, column or wall entries for this category.
            cats.Add(Encofra("Vigas", "VIGA", "03.03.04", (int)BuiltInCategory.OST_Floors, "suelos"));
            cats.Add(Encofra("Losas", "LOSA", "03.03.05", (int)BuiltInCategory.OST_Floors, "suelos"));
            cats.Add(Encofra("Escaleras", "ESCALERA", "03.04.03", (int)BuiltInCategory.OST_Floors, "suelos"));
            cats.Add(Encofra("Otros Elementos", "ELEMENTO", "03.00.00", (int)BuiltInCategory.OST_Floors, "suelos"));

            // The slab filler and spacer entries select generic models through LAD_ELEMENTO values
            // rather than DRAW_ELEMENTO or an Origen key.
            cats.Add(Aligerante());

            cats.Add(DadosRecubrimiento());

            // Shed steel is split into one folder per category it can be modelled in. All five
            // share item code 03.05.02 and the filter "DRAW_ELEMENTO|^NAVE_", which mirrors the
            // SinNaves condition on the building entries.
            cats.Add(Naves("modelo generico", (int)BuiltInCategory.OST_GenericModel, "Generic Models"));
            cats.Add(Naves("columnas", (int)BuiltInCategory.OST_StructuralColumns, "Structural Columns"));
            cats.Add(Naves("armazon", (int)BuiltInCategory.OST_StructuralFraming, "Structural Framing"));
            cats.Add(Naves("conexiones", (int)BuiltInCategory.OST_StructConnections, "Structural Connections"));
            cats.Add(Naves("rigidizadores", (int)BuiltInCategory.OST_StructuralStiffener, "Structural Stiffeners"));

            // Earthworks are the only entry under chapter 02 and are measured by the TELVIVIO_VOLUMEN
            // parameter, not Revit's Volume.
            cats.Add(ElementScannerBase.Origen("Movimiento de Tierras", "Generic Models",
                (int)BuiltInCategory.OST_GenericModel, "TERRENO", "02.01.01",
                "EXCAVACION Y RELLENO", "m3",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("TELVIVIO_DESCRIPCION", "Trabajo"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("TELVIVIO_VOLUMEN", "Volumen (m3)", MagnitudTipo.Volumen)));

            // The order of the list follows the order of the Add calls above.
            return cats;
        }

        /// <summary>Acopladores mecánicos para barras, por soporte.</summary>
        private static CategoriaConfig Acoplador(string soporte, int bic, string nombreRevit)
        {
            // The folder name varies with the host category, while the code, description and unit
            // stay fixed. All coupler rows therefore report under 03.06.05 in units, grouped by
            // TELVIVIO_DESCRIPCION.
            return ElementScannerBase.Origen("Armadura — Acopladores Mecanicos (" + soporte + ")",
                nombreRevit, bic, "ACOPLADOR", "03.06.05",
                "ACOPLADORES MECANICOS PARA BARRAS", "und",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("TELVIVIO_DESCRIPCION", "Acoplador"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad());
        }

        /// <summary>Dados de concreto para el recubrimiento del acero, por losa.</summary>
        private static CategoriaConfig DadosRecubrimiento()
        {
            // Rows come from generic models whose LAD_ELEMENTO matches DADO. Every column except
            // the item code reads LAD_ parameters, including material and the slab mark
            // (LAD_LOSA). LAD_LARGO is labelled as the side, and LAD_VOLUMEN is the mortar volume.
            return ElementScannerBase.CatFiltrada("Dados de Concreto — Recubrimiento", "Generic Models",
                (int)BuiltInCategory.OST_GenericModel, "LAD_ELEMENTO|DADO", "03.06.04",
                "DADOS DE CONCRETO PARA RECUBRIMIENTO DEL ACERO", "und",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("LAD_TIPO", "Dado"),
                CampoConfig.Texto("LAD_LOSA", "Losa (Marca)"),
                CampoConfig.Texto("LAD_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Dimension("LAD_LARGO", "Lado (m)", MagnitudTipo.Longitud),
                CampoConfig.Dimension("LAD_ALTURA", "Alto (m)", MagnitudTipo.Longitud),
                CampoConfig.Medida("LAD_VOLUMEN", "Volumen de mortero (m3)", MagnitudTipo.Volumen));
        }

        /// <summary>Piezas de estructura metálica de naves, una carpeta por soporte.</summary>
        private static CategoriaConfig Naves(string soporte, int bic, string nombreRevit)
        {
            // The folder name includes the host label, for example "Naves — Piezas (columnas)".
            // Rows are grouped by DRAW_TIPO and keyed also by DRAW_SECCION, and DRAW_ELEMENTO is
            // shown as the shed name. Weight, length and volume come from DRAW_ parameters, not
            // from Revit's built-in ones.
            return ElementScannerBase.CatFiltrada("Naves — Piezas (" + soporte + ")",
                nombreRevit, bic, "DRAW_ELEMENTO|^NAVE_", "03.05.02",
                "ESTRUCTURA METALICA DE NAVES", "kg",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("DRAW_TIPO", "Pieza"),
                CampoConfig.Texto("DRAW_ELEMENTO", "Nave"),
                CampoConfig.Clave("DRAW_SECCION", "Seccion"),
                CampoConfig.Texto("DRAW_EJE", "Ubicacion (Eje)"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("DRAW_LONGITUD", "Longitud (m)", MagnitudTipo.Longitud),
                CampoConfig.Medida("DRAW_PESO", "Peso (kg)", MagnitudTipo.Masa),
                CampoConfig.Medida("DRAW_VOLUMEN", "Volumen (m3)", MagnitudTipo.Volumen));
        }

        /// <summary>Ladrillo para techo aligerado, por tipo y losa.</summary>
        private static CategoriaConfig Aligerante()
        {
            // Counted in units. It shares LAD_TIPO, LAD_LOSA and LAD_MATERIAL with the spacer
            // entry but selects the ALIGERANTE value, and it adds a width column (LAD_ANCHO).
            return ElementScannerBase.CatFiltrada("Aligerante — Ladrillo de Techo", "Generic Models",
                (int)BuiltInCategory.OST_GenericModel, "LAD_ELEMENTO|ALIGERANTE", "03.03.06",
                "LADRILLO PARA TECHO ALIGERADO", "und",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("LAD_TIPO", "Tipo de Aligerante"),
                CampoConfig.Texto("LAD_LOSA", "Losa (Marca)"),
                CampoConfig.Texto("LAD_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Dimension("LAD_LARGO", "Largo (m)", MagnitudTipo.Longitud),
                CampoConfig.Dimension("LAD_ANCHO", "Ancho (m)", MagnitudTipo.Longitud),
                CampoConfig.Dimension("LAD_ALTURA", "Altura (m)", MagnitudTipo.Longitud),
                CampoConfig.Medida("LAD_VOLUMEN", "Volumen (m3)", MagnitudTipo.Volumen));
        }

        /// <summary>
        /// Encofrado por caras de contacto, una carpeta por soporte y por elemento.
        /// </summary>
        private static CategoriaConfig Encofra(string nombre, string claveElemento, string partida, int bic, string soporte)
        {
            // The Revit category name is derived from bic rather than passed in, so only walls,
            // floors and generic models map correctly. The description upper-cases the display
            // name with the invariant culture. For example, "Placas y Muros" gives the folder
            // "Encofra — Placas y Muros (muros)" and the description "ENCOFRADO Y DESENCOFRADO EN
            // PLACAS Y MUROS". Rows group by the host's mark in TELVIVIO_ENC_ANFITRION and are keyed
            // by face (TELVIVIO_ENC_CARA), with the contact area in TELVIVIO_ENC_AREA.
            return ElementScannerBase.CatFiltrada(
                "Encofra — " + nombre + " (" + soporte + ")",
                NombreRevitDe(bic), bic,
                "TELVIVIO_ENCOFRADO|" + claveElemento, partida,
                "ENCOFRADO Y DESENCOFRADO EN " + nombre.ToUpperInvariant(), "m2",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("TELVIVIO_ENC_ANFITRION", "Elemento (Marca)"),
                CampoConfig.Texto("TELVIVIO_ENC_ANFITRION_ID", "Id del elemento"),
                CampoConfig.Clave("TELVIVIO_ENC_CARA", "Cara"),
                CampoConfig.Texto("TELVIVIO_ENC_NIVEL", "Nivel"),
                CampoConfig.Texto("TELVIVIO_ENC_VINCULO", "Vinculo"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("TELVIVIO_ENC_AREA", "Area de Contacto (m2)", MagnitudTipo.Area),
                CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen));
        }

        /// <summary>Nombre de la categoría Revit del soporte.</summary>
        private static string NombreRevitDe(int bic)
        {
            // Any value other than OST_Walls or OST_Floors falls through to "Generic Models",
            // including categories that Encofra is never called with in this file.
            return bic == (int)BuiltInCategory.OST_Walls ? "Walls"
                 : bic == (int)BuiltInCategory.OST_Floors ? "Floors"
                 : "Generic Models";
        }

        /// <summary>
        /// Encofrado metálico: piezas, medida, unidades, área de contacto y peso.
        /// </summary>
        private static CategoriaConfig EncofradoMetal(string nombre, string claveElemento, string partida)
        {
            // The grouping and columns mirror the timber builder but add two Clave columns, piece
            // and size. The extra "Unidades" column reads DRAW_CANTIDAD with MagnitudTipo.Ninguna,
            // so it is reported with no unit conversion, alongside the row Cantidad. Weight comes
            // from DRAW_PESO, whereas the timber builder reads TELVIVIO_PESO.
            return ElementScannerBase.CatFiltrada(
                "Encofrado metálico — " + nombre,
                "Generic Models", (int)BuiltInCategory.OST_GenericModel,
                "DRAW_ELEMENTO|METAL_" + claveElemento, partida,
                "ENCOFRADO METALICO Y DESENCOFRADO EN " + nombre.ToUpperInvariant(), "m2",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("DRAW_ANFITRION", "Elemento (Marca)"),
                CampoConfig.Texto("DRAW_EJE", "Ubicacion (Eje)"),
                CampoConfig.Clave("DRAW_TIPO", "Pieza"),
                CampoConfig.Clave("DRAW_SECCION", "Medida"),
                CampoConfig.Texto("DRAW_SUBTIPO", "Sistema y cara"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("DRAW_CANTIDAD", "Unidades", MagnitudTipo.Ninguna),
                CampoConfig.Medida("DRAW_AREA_CONTACTO", "Area de Contacto (m2)", MagnitudTipo.Area),
                CampoConfig.Medida("DRAW_PESO", "Peso (kg)", MagnitudTipo.Masa));
        }

        /// <summary>
        /// Encofrado de madera: área de contacto, dimensiones, madera y herrajes.
        /// </summary>
        private static CategoriaConfig Encofrado(string nombre, string claveElemento, string partida)
        {
            // The folder name is "Encofrado — " plus the display name, and the filter matches the
            // bare element key on DRAW_ELEMENTO. Board footage (TELVIVIO_PIE_TABLAR) uses
            // MagnitudTipo.Ninguna so its value is shown as stored. The hardware weight reuses
            // TELVIVIO_PESO, the same parameter the rebar and tie-wire entries read for weight.
            return ElementScannerBase.CatFiltrada(
                "Encofrado — " + nombre,
                "Generic Models", (int)BuiltInCategory.OST_GenericModel,
                "DRAW_ELEMENTO|" + claveElemento, partida,
                "ENCOFRADO Y DESENCOFRADO EN " + nombre.ToUpperInvariant(), "m2",
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("DRAW_ANFITRION", "Elemento (Marca)"),
                CampoConfig.Texto("DRAW_EJE", "Ubicacion (Eje)"),
                CampoConfig.Clave("DRAW_TIPO", "Pieza"),
                CampoConfig.Texto("DRAW_SUBTIPO", "Rol"),
                CampoConfig.Clave("DRAW_SECCION", "Seccion"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("DRAW_AREA_CONTACTO", "Area de Contacto (m2)", MagnitudTipo.Area),
                CampoConfig.Medida("DRAW_LONGITUD", "Longitud (m)", MagnitudTipo.Longitud),
                CampoConfig.Dimension("DRAW_ALTURA", "Altura (m)", MagnitudTipo.Longitud),
                CampoConfig.Seccion("DRAW_ESPESOR", "Espesor (mm)"),
                CampoConfig.Medida("DRAW_VOLUMEN", "Volumen (m3)", MagnitudTipo.Volumen),
                CampoConfig.Medida("TELVIVIO_PIE_TABLAR", "Madera (p2)", MagnitudTipo.Ninguna),
                CampoConfig.Medida("TELVIVIO_PESO", "Clavos y pernos (kg)", MagnitudTipo.Masa));
        }
    }
}
