/*
 * Builds the architecture discipline's table of quantity takeoff groups, one CategoriaConfig for
 * each group, and hands that table to ElementScannerBase, which receives the Revit document and
 * logger through the primary constructor. Each group pairs a Revit built-in category with an
 * optional filter string, a budget item code, a description, a unit and its ordered list of
 * CampoConfig fields. The filter strings are clauses of the form parameter|condition joined by
 * semicolons. The finish helpers at the end of the class use the positive forms "TELVIVIO_ACABADO|key"
 * and "Mark|^AM-". The host element groups use the "!" forms of the same clauses, so each host
 * element falls into exactly one side.
 */
using Autodesk.Revit.DB;
using MelmeBex.Models.Cuantificacion;
using System.Collections.Generic;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Scanner de Arquitectura: categorías, filtros y campos que se cuantifican.
    /// </summary>
    public class ArquitecturaScanner(Document doc, ILogService logger)
        : ElementScannerBase(doc, logger)
    {
        // Excluye los acabados, los encofrados y los acabados propios (Mark con prefijo AM-).
        private const string SinAcabadosNiEncofrados =
            "TELVIVIO_ACABADO|!*;TELVIVIO_ENCOFRADO|!*;Mark|!^AM-";

        /// <summary>
        /// Tags every group this scanner returns as architecture. Code shared with other scanners
        /// can tell them apart by this value, so it must not be changed to another DisciplinaType.
        /// </summary>
        public override DisciplinaType Disciplina => DisciplinaType.Arquitectura;

        /// <summary>
        /// Overrides the base hook and builds a new list on every call, so callers never share
        /// mutable configuration. Within each group, the field order in the collection expression
        /// is the column order the group declares, with Agrupacion or Clave marking the grouping
        /// field. The finish helpers derive names from their arguments. For example,
        /// Acabado("Pisos", "PISO", ...) yields the group "Acabados — Pisos", the filter
        /// "TELVIVIO_ACABADO|PISO", the description "ACABADOS EN PISOS" and the unit m2.
        /// AcabadoLineal("Zocalos", "ZOCALO", "04.06.05") yields the filter "TELVIVIO_ACABADO|ZOCALO",
        /// the description "ZOCALOS" and the unit ml.
        /// </summary>
        protected override List<CategoriaConfig> GetCategoriasDefinidas()
        {
            // Several groups read the same built-in category and are kept apart only by their
            // filters. For Generic Models, the catch-all "Modelo Generico" excludes elements
            // carrying DRAW_ELEMENTO, TELVIVIO_ENCOFRADO, LAD_ELEMENTO, TELVIVIO_ACABADO or TELVIVIO_ORIGEN,
            // so a new Generic Models group needs its marker parameter added to that exclusion
            // list. Item codes are not unique: "04.06.04" serves both beam finish groups and
            // "04.06.01" serves wall finishes, the "AM-" wall finishes and Parts. The AcabadoAu
            // groups reuse the descriptions of the matching Acabado groups and differ only in the
            // "Acabados AU" name prefix.
            return new List<CategoriaConfig>
            {
                // === ACABADOS POR ELEMENTO ====================================
                // Se separan por elemento anfitrión (categoría) y tipo de acabado (TELVIVIO_ACABADO).
                Acabado("Pisos",          "PISO",   (int)BuiltInCategory.OST_Floors, "Floors", "05.01.02"),
                Acabado("Muros",          "MURO",   (int)BuiltInCategory.OST_Walls,  "Walls",  "04.06.01"),
                Acabado("Columnas",       "COLUMNA", (int)BuiltInCategory.OST_Walls, "Walls",  "04.06.02"),
                Acabado("Vigas",           "VIGA",   (int)BuiltInCategory.OST_Walls,  "Walls",  "04.06.04"),
                Acabado("Fondo de Vigas",  "VIGA",   (int)BuiltInCategory.OST_Floors, "Floors", "04.06.04"),
                Acabado("Cielos",         "CIELO",  (int)BuiltInCategory.OST_Ceilings, "Ceilings", "04.06.03"),
                Acabado("Techos",         "CIELO",  (int)BuiltInCategory.OST_Floors, "Floors", "04.06.03"),
                AcabadoLineal("Zocalos",  "ZOCALO", "04.06.05"),
                AcabadoLineal("Molduras", "MOLDURA", "04.06.06"),

                // === ACABADO PROPIO ====================
                AcabadoAu("Muros", (int)BuiltInCategory.OST_Walls,  "Walls",  "04.06.01"),
                AcabadoAu("Pisos", (int)BuiltInCategory.OST_Floors, "Floors", "05.01.02"),
                AcabadoAu("Cielos", (int)BuiltInCategory.OST_Ceilings, "Ceilings", "04.06.03"),

                // === ELEMENTOS ARQUITECTÓNICOS ===
                // Muros: se excluyen los estructurales, los acabados, los encofrados y los
                // acabados propios, que se reportan en sus propias categorías.
                CatFiltrada("Muros y Tabiqueria", "Walls", (int)BuiltInCategory.OST_Walls, "Structural|!Yes;" + SinAcabadosNiEncofrados, "04.01.01", "MUROS Y TABIQUERIA", "m2", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Texto("Mark", "Marca"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Seccion("Width", "Espesor (mm)"),
                    CampoConfig.Medida("Length", "Longitud (m)", MagnitudTipo.Longitud),
                    CampoConfig.Medida("Area", "Area (m2)", MagnitudTipo.Area),
                    CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen),
                    CampoConfig.Texto("Base Constraint", "Nivel"),
                ]),

                // === MURO DE LADRILLO =====================================
                CatFiltrada("Muro de Ladrillo — Mortero de juntas", "Generic Models", (int)BuiltInCategory.OST_GenericModel, "LAD_ELEMENTO|MORTERO", "04.01.02", "MORTERO DE JUNTAS EN MUROS DE LADRILLO", "m3", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("LAD_TIPO", "Perfil de junta"),
                    CampoConfig.Texto("LAD_LOSA", "Ladrillo"),
                    CampoConfig.Texto("LAD_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("LAD_LARGO", "Longitud de juntas (m)", MagnitudTipo.Longitud),
                    CampoConfig.Seccion("LAD_ANCHO", "Espesor de junta (mm)"),
                    CampoConfig.Dimension("LAD_ALTURA", "Profundidad del perfil (m)", MagnitudTipo.Longitud),
                    CampoConfig.Medida("LAD_VOLUMEN", "Volumen (m3)", MagnitudTipo.Volumen),
                ]),
                Origen("Muro de Ladrillo — Ladrillos", "Generic Models", (int)BuiltInCategory.OST_GenericModel, "LADRILLO_MURO", "04.01.03", "LADRILLOS EN MUROS DE ALBANILERIA", "und", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("TELVIVIO_DESCRIPCION", "Ladrillo"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Texto("Level", "Nivel"),
                ]),

                // === PATRÓN Y PERFILERÍA DE MURO ==============================
                Origen("Patron de Muro", "Generic Models", (int)BuiltInCategory.OST_GenericModel, "PATRON_MURO", "04.07.01", "PATRONES DECORATIVOS EN MUROS", "und", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("TELVIVIO_DESCRIPCION", "Patron"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Piezas("TELVIVIO_CANTIDAD", "Piezas"),
                    CampoConfig.Medida("TELVIVIO_VOLUMEN", "Volumen de relieve (m3)", MagnitudTipo.Volumen),
                ]),
                Origen("Perfiles y Lamas de Muro", "Generic Models", (int)BuiltInCategory.OST_GenericModel, "PERFIL_MURO", "04.07.02", "PERFILES Y LAMAS EN MUROS", "ml", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("TELVIVIO_DESCRIPCION", "Pieza"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Piezas("TELVIVIO_CANTIDAD", "Piezas"),
                    CampoConfig.Medida("TELVIVIO_LONGITUD", "Longitud (m)", MagnitudTipo.Longitud),
                    CampoConfig.Medida("TELVIVIO_VOLUMEN", "Volumen (m3)", MagnitudTipo.Volumen),
                ]),

                // === CIELO PLAFON ===================
                Origen("Cielo Plafon — Planchas", "Ceilings", (int)BuiltInCategory.OST_Ceilings, "CIELO_PLAFON", "04.02.02", "CIELO PLAFON DE PLANCHAS", "m2", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("TELVIVIO_DESCRIPCION", "Pieza"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("TELVIVIO_AREA", "Area (m2)", MagnitudTipo.Area),
                    CampoConfig.Medida("TELVIVIO_VOLUMEN", "Volumen (m3)", MagnitudTipo.Volumen),
                ]),
                Origen("Cielo Plafon — Listones de Madera", "Generic Models", (int)BuiltInCategory.OST_GenericModel, "CIELO_PLAFON", "04.02.03", "CIELO PLAFON DE LISTONES DE MADERA", "ml", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("TELVIVIO_DESCRIPCION", "Pieza"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Piezas("TELVIVIO_CANTIDAD", "Piezas"),
                    CampoConfig.Medida("TELVIVIO_LONGITUD", "Longitud (m)", MagnitudTipo.Longitud),
                    CampoConfig.Medida("TELVIVIO_VOLUMEN", "Volumen (m3)", MagnitudTipo.Volumen),
                ]),

                // === ELEMENTOS MODELADOS EN SKETCHUP (LiveSync) ================
                Origen("Modelos de SketchUp (LiveSync)", "Generic Models",
                    (int)BuiltInCategory.OST_GenericModel, "LIVESYNC", "07.03.01",
                    "ELEMENTOS MODELADOS EN SKETCHUP", "und", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("TELVIVIO_DESCRIPCION", "Definicion"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("TELVIVIO_VOLUMEN", "Volumen (m3)", MagnitudTipo.Volumen),
                ]),

                // === PISOS ================================================
                CatFiltrada("Pisos y Acabados", "Floors", (int)BuiltInCategory.OST_Floors, "Structural|!Yes;" + SinAcabadosNiEncofrados, "05.01.01",
                    "PISOS Y ACABADOS DE PISO", "m2", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("Area", "Area (m2)", MagnitudTipo.Area),
                    CampoConfig.Medida("Perimeter", "Perimetro (m)", MagnitudTipo.Longitud),
                    CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen),
                    CampoConfig.Seccion("Thickness", "Espesor (mm)"),
                    CampoConfig.Texto("Level", "Nivel"),
                ]),

                // === CIELOS =============================================
                CatFiltrada("Cielos Rasos", "Ceilings", (int)BuiltInCategory.OST_Ceilings, "TELVIVIO_ACABADO|!*;Mark|!^AM-;TELVIVIO_ORIGEN|!*", "04.02.01", "CIELOS RASOS", "m2", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("Area", "Area (m2)", MagnitudTipo.Area),
                    CampoConfig.Medida("Perimeter", "Perimetro (m)", MagnitudTipo.Longitud),
                    CampoConfig.Texto("Level", "Nivel"),
                ]),

                // === COBERTURAS ============================================
                Cat("Coberturas y Techos", "Roofs", (int)BuiltInCategory.OST_Roofs, "04.03.01", "COBERTURAS Y TECHOS", "m2", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("Area", "Area (m2)", MagnitudTipo.Area),
                    CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen),
                    CampoConfig.Seccion("Thickness", "Espesor (mm)"),
                    CampoConfig.Dimension("Slope", "Pendiente", MagnitudTipo.Angulo),
                    CampoConfig.Texto("Base Level", "Nivel"),
                ]),

                // === PUERTAS =============================================
                Cat("Puertas", "Doors", (int)BuiltInCategory.OST_Doors, "06.01.01", "PUERTAS", "und", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Texto("Mark", "Marca"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Dimension("Width", "Ancho (m)", MagnitudTipo.Longitud),
                    CampoConfig.Dimension("Height", "Alto (m)", MagnitudTipo.Longitud),
                    CampoConfig.Texto("Level", "Nivel"),
                ]),

                // === VENTANAS ============================================
                Cat("Ventanas", "Windows", (int)BuiltInCategory.OST_Windows, "06.02.01", "VENTANAS", "und", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Texto("Mark", "Marca"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Dimension("Width", "Ancho (m)", MagnitudTipo.Longitud),
                    CampoConfig.Dimension("Height", "Alto (m)", MagnitudTipo.Longitud),
                    CampoConfig.Texto("Level", "Nivel"),
                ]),

                // === MURO CORTINA ==========================================
                Cat("Muro Cortina — Paneles", "Curtain Panels", (int)BuiltInCategory.OST_CurtainWallPanels, "04.04.01", "MURO CORTINA — PANELES", "m2", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("Area", "Area (m2)", MagnitudTipo.Area),
                    CampoConfig.Dimension("Width", "Ancho (m)", MagnitudTipo.Longitud),
                    CampoConfig.Dimension("Height", "Alto (m)", MagnitudTipo.Longitud),
                ]),
                Cat("Muro Cortina — Montantes", "Curtain Wall Mullions", (int)BuiltInCategory.OST_CurtainWallMullions, "04.04.02", "MURO CORTINA — MONTANTES", "ml", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("Length", "Longitud (m)", MagnitudTipo.Longitud),
                ]),

                // === BARANDAS =============================================
                Cat("Barandas y Pasamanos", "Railings", (int)BuiltInCategory.OST_StairsRailing, "06.03.01", "BARANDAS Y PASAMANOS", "ml", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("Length", "Longitud (m)", MagnitudTipo.Longitud),
                    CampoConfig.Texto("Base Level", "Nivel"),
                ]),

                // === COLUMNAS ARQUITECTONICAS =============================
                Cat("Columnas Arquitectonicas", "Columns", (int)BuiltInCategory.OST_Columns, "04.05.01", "COLUMNAS ARQUITECTONICAS", "und", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Texto("Mark", "Marca"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen),
                    CampoConfig.Texto("Base Level", "Nivel"),
                ]),

                // === MUEBLES Y EQUIPAMIENTO DE INTERIOR ====================
                // Piezas sueltas por "Family and Type" y Level.
                Cat("Mobiliario", "Furniture", (int)BuiltInCategory.OST_Furniture, "07.01.01", "MOBILIARIO", "und", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Texto("Mark", "Marca"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Texto("Level", "Nivel"),
                ]),
                Cat("Sistemas de Mobiliario", "Furniture Systems", (int)BuiltInCategory.OST_FurnitureSystems, "07.01.02", "SISTEMAS DE MOBILIARIO", "und", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Texto("Level", "Nivel"),
                ]),
                Cat("Muebles Fijos / Carpinteria", "Casework", (int)BuiltInCategory.OST_Casework, "07.01.03", "MUEBLES FIJOS / CARPINTERIA", "und", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Texto("Mark", "Marca"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Texto("Level", "Nivel"),
                ]),
                Cat("Equipamiento Especial", "Specialty Equipment", (int)BuiltInCategory.OST_SpecialityEquipment, "07.02.01", "EQUIPAMIENTO ESPECIAL", "und", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Texto("Mark", "Marca"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Texto("Level", "Nivel"),
                ]),

                // Resto de Generic Models no identificados por las categorías anteriores.
                // Exclusiones:
                //  · DRAW_ELEMENTO  — elementos de dibujo.
                //  · TELVIVIO_ENCOFRADO — encofrados.
                //  · LAD_ELEMENTO   — piezas del muro de ladrillo.
                //  · TELVIVIO_ACABADO   — acabados.
                //  · TELVIVIO_ORIGEN    — piezas con origen propio.
                CatFiltrada("Modelo Generico", "Generic Models", (int)BuiltInCategory.OST_GenericModel, "DRAW_ELEMENTO|!*;TELVIVIO_ENCOFRADO|!*;LAD_ELEMENTO|!*;TELVIVIO_ACABADO|!*;TELVIVIO_ORIGEN|!*", "07.02.02",
                    "MODELO GENERICO", "und", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Texto("Mark", "Marca"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen),
                    CampoConfig.Texto("Level", "Nivel"),
                ]),

                // Partes (capas divididas de muros, pisos y techos).
                Cat("Partes / Capas Divididas", "Parts", (int)BuiltInCategory.OST_Parts, "04.06.01",
                    "PARTES / CAPAS DIVIDIDAS", "m2", [
                    CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                    CampoConfig.Cantidad(),
                    CampoConfig.Medida("Area", "Area (m2)", MagnitudTipo.Area),
                    CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen),
                    CampoConfig.Seccion("Thickness", "Espesor (mm)"),
                ]),
            };
        }

        /// <summary>
        /// Acabado superficial sobre la categoría anfitriona indicada, identificado por el
        /// parámetro de instancia TELVIVIO_ACABADO.
        /// </summary>
        private static CategoriaConfig Acabado(string nombre, string clave, int bic, string nombreRevit, string partida) =>
            CatFiltrada("Acabados — " + nombre, nombreRevit, bic, "TELVIVIO_ACABADO|" + clave, partida, $"ACABADOS EN {nombre.ToUpperInvariant()}", "m2", [
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("TELVIVIO_AMBIENTE", "Ambiente"),
                CampoConfig.Texto("TELVIVIO_NIVEL_ACABADO", "Nivel"),
                CampoConfig.Texto("TELVIVIO_ACABADO", "Tipo de Acabado"),
                CampoConfig.Clave("Family and Type", "Familia y Tipo"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("Area", "Area (m2)", MagnitudTipo.Area),
                CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen),
                CampoConfig.Seccion("Thickness", "Espesor (mm)"),
            ]);

        /// <summary>
        /// Acabado LINEAL: zócalos y molduras, medidos en metros lineales
        /// (TELVIVIO_LARGO_ACABADO). Categoría nativa Genéricos.
        /// </summary>
        private static CategoriaConfig AcabadoLineal(string nombre, string clave, string partida) =>
            CatFiltrada("Acabados — " + nombre, "Generic Models", (int)BuiltInCategory.OST_GenericModel,
                "TELVIVIO_ACABADO|" + clave, partida, nombre.ToUpperInvariant(), "ml", [
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("TELVIVIO_AMBIENTE", "Ambiente"),
                CampoConfig.Texto("TELVIVIO_NIVEL_ACABADO", "Nivel"),
                CampoConfig.Clave("Family and Type", "Perfil"),
                CampoConfig.Texto("TELVIVIO_MATERIAL", "Material"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("TELVIVIO_LARGO_ACABADO", "Longitud (m)", MagnitudTipo.Longitud),
            ]);

        /// <summary>
        /// Acabado PROPIO: elementos con "Mark" de prefijo "AM-" y sin TELVIVIO_ACABADO.
        /// </summary>
        private static CategoriaConfig AcabadoAu(
            string nombre, int bic, string nombreRevit, string partida) =>
            CatFiltrada("Acabados AU — " + nombre, nombreRevit, bic,
                "Mark|^AM-;TELVIVIO_ACABADO|!*", partida, $"ACABADOS EN {nombre.ToUpperInvariant()}", "m2", [
                CampoConfig.Texto("TELVIVIO_PARTIDA", "Partida"),
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Texto("Comments", "Ambiente"),
                CampoConfig.Texto("Mark", "Marca"),
                CampoConfig.Cantidad(),
                CampoConfig.Medida("Area", "Area (m2)", MagnitudTipo.Area),
                CampoConfig.Medida("Volume", "Volumen (m3)", MagnitudTipo.Volumen),
                CampoConfig.Seccion("Thickness", "Espesor (mm)"),
            ]);
    }
}
