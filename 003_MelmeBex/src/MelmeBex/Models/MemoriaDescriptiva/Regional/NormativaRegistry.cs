/*
 * Supplies the codes and regulations for a project's descriptive report, per two-letter country
 * code, as general items plus lists keyed by discipline. GetForCountry normalizes the code, then
 * tries a per-user JSON file, then the hard-coded packs chosen by BuiltIn, then a shared Eurocode
 * pack for listed European codes, and last a generic international pack. EnsureUserTemplatesSeeded
 * and WriteAllTemplates serialize the same NormativaPack shape, so their output can be edited and
 * loaded back by the first step. Each pack factory builds fresh objects on every call, and not
 * every pack carries all six discipline keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MelmeBex.Models.MemoriaDescriptiva.Regional
{
    /// <summary>
    /// Catálogo normativo por país (leyes, reglamentos y normas técnicas) para la
    /// Memoria Descriptiva. Un archivo JSON por-usuario tiene prioridad sobre el
    /// marco incorporado.
    /// </summary>
    public static class NormativaRegistry
    {
        /// <summary>
        /// Folder that is searched for per-user override files and that is seeded with the template
        /// and README. It sits under the current Windows user's roaming application data, so each
        /// user has their own overrides.
        /// </summary>
        private static string OverrideDir
        {
            // Recomputed on every access and never created here. TryLoadJson only checks whether a
            // file exists inside it, so a missing folder simply means no override. The two writer
            // methods call Directory.CreateDirectory before they write anything.
            get
            {
                // Three fixed folder levels are appended to the application-data root. Every
                // override file is expected directly inside the last level and named by country
                // code, for example normativa\PE.json.
                var root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Evvilin", "MemoriaDescriptiva", "normativa");
                return root;
            }
        }

        /// <summary>
        /// Devuelve el paquete para un país: primero el JSON por-usuario, luego el
        /// incorporado y, si no hay, Eurocódigos (miembros europeos) o el genérico internacional.
        /// </summary>
        public static NormativaPack GetForCountry(string countryCode)
        {
            // A null code falls back to Peru. Any other code is trimmed and upper-cased with the
            // invariant culture, so " mx " becomes "MX" and matches both the file name MX.json and
            // the BuiltIn case. An empty or blank string is not replaced by the default: it
            // becomes "", looks for a file literally named .json, matches no built-in or Eurocode
            // entry, and ends at the generic international pack.
            var cc = (countryCode ?? "PE").Trim().ToUpperInvariant();
            // The user's file wins outright. A successfully read PE.json replaces the whole
            // built-in Peru pack rather than being merged with it, so any entry left out of the
            // file is missing from the result.
            var pack = TryLoadJson(cc);
            // TryLoadJson returns null both when no file exists and when reading or parsing fails.
            // A broken override therefore behaves as if it were absent, and the built-in chain
            // runs instead.
            if (pack != null) return pack;

            // The fallbacks traced: "CO" has a BuiltIn case and gets the Colombia pack. "FR" has
            // none but is in EurocodeCountries, so it gets Europe("FR") marked verified. "JP" is
            // in neither and gets International("JP") marked unverified. Because BuiltIn is tried
            // first, a code in both the switch and the Eurocode set would always get its own pack.
            return BuiltIn(cc)
                ?? (EurocodeCountries.Contains(cc) ? Europe(cc) : International(cc));
        }

        // ---------- Incorporados (respaldo si no hay JSON) ----------
        private static NormativaPack BuiltIn(string cc) => cc switch
        {
            "PE" => Peru(),
            "US" => UnitedStates(),
            "MX" => Mexico(),
            "CO" => Colombia(),
            "CL" => Chile(),
            "AR" => Argentina(),
            "EC" => Ecuador(),
            "BO" => Bolivia(),
            "BR" => Brazil(),
            "ES" => Spain(),
            "CA" => Canada(),
            _ => null,
        };

        /// <summary>
        /// Discipline keys are the enum member names, such as Instalaciones_Electricas. The README
        /// tells users to write exactly these names in porDisciplina, so the two must stay in step.
        /// DisciplineKey computes the same value, so packs built with either helper share one key
        /// space.
        /// </summary>
        private static string K(DocumentDiscipline d) => d.ToString();

        /// <summary>
        /// Called only by the Eurocode and international packs, whose country name is not
        /// hard-coded. RegionInfo throws for a name it does not recognise, and the catch then shows
        /// the raw code as the country name. This keeps the construction of a fallback pack from
        /// failing on an unusual code.
        /// </summary>
        private static string CountryName(string cc)
        {
            // The catch has no filter, so any exception from the RegionInfo constructor, not only
            // one for an unrecognised name, yields the raw code.
            try { return new System.Globalization.RegionInfo(cc).DisplayName; }
            catch { return cc; }
        }

        // ---------- Carga desde JSON por-usuario ----------
        private static NormativaPack TryLoadJson(string cc)
        {
            // Any exception, whether from file access or from malformed JSON, is swallowed here
            // and reaches the caller only as a null result.
            try
            {
                // The file name is the already-normalized code plus .json, so the expected name is
                // the upper-case code, as in CL.json.
                var path = Path.Combine(OverrideDir, cc + ".json");
                // Checked first so that the common case of no override returns null without
                // raising and catching an exception.
                if (!File.Exists(path)) return null;
                // Case-insensitive matching lets the camelCase keys the README documents
                // (countryCode, porDisciplina) bind to the same properties as the PascalCase names
                // that the writer methods produce with default options. Hand-written files and
                // exported files therefore both load.
                var opt = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Deserialize returns null when the file's content is the JSON literal null, and
                // the caller treats that like a missing file. Properties absent from the JSON keep
                // the values NormativaPack gives them on construction.
                return System.Text.Json.JsonSerializer.Deserialize<NormativaPack>(File.ReadAllText(path), opt);
            }
            catch
            {
                // Returning null keeps GetForCountry on its fallback chain instead of passing the
                // failure on to its caller.
                return null;
            }
        }

        /// <summary>
        /// Paquete vacío (manual) para que el usuario lo complete.
        /// </summary>
        public static NormativaPack BlankTemplate(string countryCode)
        {
            // A null, empty or blank code becomes "XX", the same marker used for the shared
            // template file. Any other code is trimmed and upper-cased as GetForCountry does, so a
            // template made for " vn " is stamped VN and matches the file name VN.json.
            var cc = string.IsNullOrWhiteSpace(countryCode) ? "XX" : countryCode.Trim().ToUpperInvariant();
            // Verified is false and every entry uses the placeholder code CÓDIGO with an example
            // title, so the template reads as unconfirmed until the user fills it in. All six
            // disciplines are present, so the file shows every key the user can fill.
            return new NormativaPack
            {
                CountryCode = cc,
                PaisNombre = "(Nombre del país)",
                Verified = false,
                Generales = new List<NormativaItem> {
                    new NormativaItem("CÓDIGO", "Reglamento nacional de edificaciones / construcción"),
                    new NormativaItem("CÓDIGO", "Ley / reglamento de seguridad y salud en el trabajo"),
                },
                PorDisciplina = new Dictionary<string, List<NormativaItem>> {
                    [K(DocumentDiscipline.Arquitectura)]            = PlaceholderItems("Norma de arquitectura / accesibilidad / seguridad"),
                    [K(DocumentDiscipline.Estructuras)]             = PlaceholderItems("Norma de diseño sísmico / concreto / acero / cimentaciones"),
                    [K(DocumentDiscipline.Instalaciones_Electricas)]= PlaceholderItems("Código eléctrico nacional"),
                    [K(DocumentDiscipline.Instalaciones_Sanitarias)]= PlaceholderItems("Norma de instalaciones sanitarias / agua / desagüe"),
                    [K(DocumentDiscipline.Instalaciones_Mecanicas)] = PlaceholderItems("Norma de ventilación / climatización"),
                    [K(DocumentDiscipline.Coordinacion)]            = PlaceholderItems("Norma de compatibilización de especialidades"),
                },
            };
        }

        /// <summary>
        /// Siembra (solo si faltan) en la carpeta por-usuario la plantilla y un README,
        /// para que el usuario simplemente abra la carpeta, copie la plantilla y complete.
        /// </summary>
        public static void EnsureUserTemplatesSeeded()
        {
            // Everything runs inside one try, so a failure at any step is logged and not rethrown.
            // If creating the folder or writing the template fails, the README step is never
            // reached.
            try
            {
                // Creates the whole path if it is missing and does nothing if it already exists,
                // so calling the method again has no effect on the folder once it is there.
                Directory.CreateDirectory(OverrideDir);
                // Indented output keeps the seeded template readable for hand editing. No naming
                // policy is set, so property names are written exactly as declared in
                // NormativaPack.
                var opt = new JsonSerializerOptions { WriteIndented = true };

                // The leading underscore keeps the template's name apart from any two-letter
                // country file, so GetForCountry never loads it as the override for a real country
                // code.
                var tpl = Path.Combine(OverrideDir, "_PLANTILLA.json");
                // Written only when missing, so a template the user has already edited in place is
                // never overwritten by later calls.
                if (!File.Exists(tpl))
                    File.WriteAllText(tpl, System.Text.Json.JsonSerializer.Serialize(BlankTemplate("XX"), opt));

                // Follows the same write-once rule as the template: an existing README, even one
                // the user has changed, is left untouched.
                var readme = Path.Combine(OverrideDir, "_LEEME.txt");
                if (!File.Exists(readme))
                    File.WriteAllText(readme, ReadmeText());
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Regional", "NormativaPack.EnsureUserTemplatesSeeded", ex); }
        }

        /// <summary>Exporta plantillas (países incorporados + la plantilla vacía) a una carpeta.</summary>
        public static List<string> WriteAllTemplates(string folder)
        {
            // Collects the full path of each file written. After a failure it holds only the files
            // finished before the exception, so callers can tell what was exported.
            var written = new List<string>();
            // A null or blank folder yields an empty list without touching the disk or logging
            // anything.
            if (string.IsNullOrWhiteSpace(folder)) return written;
            // One try covers the whole export. The first failing write ends the loop and is
            // logged, and the partial list is still returned.
            try
            {
                // Creates the target folder, including any missing parent folders, if it does not
                // exist yet.
                Directory.CreateDirectory(folder);
                // Uses the same indented, declared-name format as the seeded template, so any
                // exported file can be copied into the override folder as it is.
                var opt = new JsonSerializerOptions { WriteIndented = true };
                // Iterates the public code list rather than the switch, so a country is exported
                // only if its code appears in BuiltInCountryCodes. The list and the switch have to
                // be kept in step.
                foreach (var code in BuiltInCountryCodes)
                {
                    // For every code currently listed, BuiltIn returns a pack. The BlankTemplate
                    // fallback applies only if a listed code has no case in the switch, and then a
                    // placeholder file stamped with that code is written instead.
                    var pack = BuiltIn(code) ?? BlankTemplate(code);
                    // Named by code so that a copied file is picked up by TryLoadJson for that
                    // country, for example AR.json.
                    var ruta = Path.Combine(folder, code + ".json");
                    // Unlike the seeding method, this overwrites existing files in the target
                    // folder without checking for them.
                    File.WriteAllText(ruta, System.Text.Json.JsonSerializer.Serialize(pack, opt));
                    // Added only after its write returns, so every path in the list names a file
                    // that was fully written.
                    written.Add(ruta);
                }

                // The blank template is always exported too, under the same reserved name the
                // seeding method uses.
                var tpath = Path.Combine(folder, "_PLANTILLA.json");
                File.WriteAllText(tpath, System.Text.Json.JsonSerializer.Serialize(BlankTemplate("XX"), opt));
                written.Add(tpath);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Regional", "NormativaPack.WriteAllTemplates", ex); }
            // Returned outside the try, so the caller gets the list in every outcome, including
            // after an exception.
            return written;
        }

        /// <summary>
        /// Plain text with Windows CRLF line breaks, written once by EnsureUserTemplatesSeeded. It
        /// documents the camelCase field names and the six valid discipline keys. Those keys must
        /// stay equal to the DocumentDiscipline member names that K and DisciplineKey produce;
        /// otherwise the README would point users at keys that match no built-in list.
        /// </summary>
        private static string ReadmeText() =>
            "MEMORIA DESCRIPTIVA — Marco normativo por país\r\n" +
            "================================================\r\n" +
            "\r\n" +
            "Para usar tu propia normativa nacional, crea en esta carpeta un archivo\r\n" +
            "llamado <CODIGO_PAIS>.json (ISO-3166 alpha-2: PE, MX, CL, VN, KE, ...).\r\n" +
            "Copia _PLANTILLA.json, renómbralo con el código de tu país y complétalo.\r\n" +
            "\r\n" +
            "El archivo del país tiene prioridad sobre la normativa interna del plugin,\r\n" +
            "así que puedes corregir o ampliar cualquier país, incluidos los ya incluidos.\r\n" +
            "\r\n" +
            "Campos:\r\n" +
            "  countryCode  : codigo ISO de 2 letras (debe coincidir con el nombre del archivo).\r\n" +
            "  paisNombre   : nombre del pais que se mostrara en la memoria.\r\n" +
            "  verified     : true si lo confirmaste con la fuente oficial; false = referencial.\r\n" +
            "  generales    : normas que aplican a todo el proyecto (lista de codigo/titulo).\r\n" +
            "  porDisciplina: normas por especialidad. Claves validas:\r\n" +
            "                 Arquitectura, Estructuras, Instalaciones_Electricas,\r\n" +
            "                 Instalaciones_Sanitarias, Instalaciones_Mecanicas, Coordinacion.\r\n";

        // =====================================================================
        // PERÚ — RNE + leyes de Seguridad y Salud en el Trabajo
        // =====================================================================
        private static NormativaPack Peru() => new()
        {
            CountryCode = "PE",
            PaisNombre  = "Perú",
            Verified    = true,
            Generales = new() {
                new NormativaItem("RNE",                       "Reglamento Nacional de Edificaciones"),
                new NormativaItem("Ley N° 29783",              "Ley de Seguridad y Salud en el Trabajo"),
                new NormativaItem("D.S. 005-2012-TR",          "Reglamento de la Ley de Seguridad y Salud en el Trabajo"),
                new NormativaItem("R.M. 050-2013-TR",          "Formatos referenciales del Sistema de Gestión de SST"),
                new NormativaItem("Norma G.050",               "Seguridad durante la Construcción"),
                new NormativaItem("Norma GE.030",              "Calidad de la Construcción"),
            },
            PorDisciplina = new() {
                [DisciplineKey(DocumentDiscipline.Arquitectura)] = new() {
                    new NormativaItem("Norma A.010", "Condiciones Generales de Diseño"),
                    new NormativaItem("Norma A.020", "Vivienda"),
                    new NormativaItem("Norma A.120", "Accesibilidad para Personas con Discapacidad"),
                    new NormativaItem("Norma A.130", "Requisitos de Seguridad"),
                },
                [DisciplineKey(DocumentDiscipline.Estructuras)] = new() {
                    new NormativaItem("Norma E.020", "Cargas"),
                    new NormativaItem("Norma E.030", "Diseño Sismorresistente"),
                    new NormativaItem("Norma E.050", "Suelos y Cimentaciones"),
                    new NormativaItem("Norma E.060", "Concreto Armado"),
                    new NormativaItem("Norma E.070", "Albañilería"),
                    new NormativaItem("Norma E.090", "Estructuras Metálicas"),
                    new NormativaItem("NTP 339.034", "Concreto. Método de ensayo para resistencia a la compresión"),
                },
                [DisciplineKey(DocumentDiscipline.Instalaciones_Electricas)] = new() {
                    new NormativaItem("Norma EM.010", "Instalaciones Eléctricas Interiores"),
                    new NormativaItem("CNE-Utilización", "Código Nacional de Electricidad — Utilización"),
                    new NormativaItem("NTP 370.252", "Conductores eléctricos"),
                },
                [DisciplineKey(DocumentDiscipline.Instalaciones_Sanitarias)] = new() {
                    new NormativaItem("Norma IS.010", "Instalaciones Sanitarias para Edificaciones"),
                    new NormativaItem("Norma IS.020", "Tanques Sépticos"),
                    new NormativaItem("NTP 399.010-1", "Señales de seguridad"),
                    new NormativaItem("NTP 399.011", "Símbolos, medidas y disposición de señales de seguridad"),
                },
                [DisciplineKey(DocumentDiscipline.Instalaciones_Mecanicas)] = new() {
                    new NormativaItem("Norma EM.030", "Instalaciones de Ventilación"),
                    new NormativaItem("Norma EM.050", "Instalaciones de Climatización"),
                    new NormativaItem("Norma A.130", "Requisitos de Seguridad (evacuación y presurización)"),
                },
                [DisciplineKey(DocumentDiscipline.Coordinacion)] = new() {
                    new NormativaItem("RNE", "Compatibilización de especialidades — Reglamento Nacional de Edificaciones"),
                },
            },
        };

        // =====================================================================
        // ESTADOS UNIDOS — IBC / NFPA 70 / IECC + ADA / OSHA / ASHRAE / ACI / AISC
        // =====================================================================
        private static NormativaPack UnitedStates() => new()
        {
            CountryCode = "US",
            PaisNombre  = "United States",
            Verified    = true,
            Generales = new() {
                new NormativaItem("IBC",             "International Building Code"),
                new NormativaItem("OSHA 29 CFR 1926", "Safety and Health Regulations for Construction"),
                new NormativaItem("IECC",            "International Energy Conservation Code"),
            },
            PorDisciplina = new() {
                [K(DocumentDiscipline.Arquitectura)] = new() {
                    new NormativaItem("ICC A117.1", "Accessible and Usable Buildings and Facilities"),
                    new NormativaItem("ADA Standards", "Americans with Disabilities Act — Standards for Accessible Design"),
                    new NormativaItem("IBC Ch. 10",  "Means of Egress"),
                },
                [K(DocumentDiscipline.Estructuras)] = new() {
                    new NormativaItem("ASCE/SEI 7", "Minimum Design Loads and Associated Criteria for Buildings"),
                    new NormativaItem("ACI 318",   "Building Code Requirements for Structural Concrete"),
                    new NormativaItem("AISC 360",  "Specification for Structural Steel Buildings"),
                    new NormativaItem("TMS 402/602","Building Code Requirements for Masonry Structures"),
                },
                [K(DocumentDiscipline.Instalaciones_Electricas)] = new() {
                    new NormativaItem("NFPA 70 (NEC)", "National Electrical Code"),
                },
                [K(DocumentDiscipline.Instalaciones_Sanitarias)] = new() {
                    new NormativaItem("IPC", "International Plumbing Code"),
                    new NormativaItem("UPC", "Uniform Plumbing Code"),
                },
                [K(DocumentDiscipline.Instalaciones_Mecanicas)] = new() {
                    new NormativaItem("IMC",       "International Mechanical Code"),
                    new NormativaItem("ASHRAE 90.1","Energy Standard for Buildings Except Low-Rise Residential"),
                    new NormativaItem("ASHRAE 62.1","Ventilation for Acceptable Indoor Air Quality"),
                },
                [K(DocumentDiscipline.Coordinacion)] = new() {
                    new NormativaItem("IBC", "International Building Code — coordination of trades"),
                },
            },
        };

        // =====================================================================
        // MÉXICO — RCDF + NOM aplicables
        // =====================================================================
        private static NormativaPack Mexico() => new()
        {
            CountryCode = "MX",
            PaisNombre  = "México",
            Verified    = true,
            Generales = new() {
                new NormativaItem("RCDF", "Reglamento de Construcciones para el Distrito Federal"),
                new NormativaItem("NOM-031-STPS-2011", "Construcción — condiciones de seguridad y salud en el trabajo"),
            },
            PorDisciplina = new() {
                [K(DocumentDiscipline.Arquitectura)] = new() {
                    new NormativaItem("NTC-Proyecto Arquitectónico", "Normas Técnicas Complementarias para el Proyecto Arquitectónico"),
                },
                [K(DocumentDiscipline.Estructuras)] = new() {
                    new NormativaItem("NTC-Criterios y Acciones", "NTC sobre Criterios y Acciones para el Diseño Estructural de las Edificaciones"),
                    new NormativaItem("NTC-Sismo",   "NTC para Diseño por Sismo"),
                    new NormativaItem("NTC-Concreto","NTC para Diseño y Construcción de Estructuras de Concreto"),
                    new NormativaItem("NTC-Mampostería","NTC para Diseño y Construcción de Estructuras de Mampostería"),
                    new NormativaItem("NTC-Acero",   "NTC para Diseño y Construcción de Estructuras Metálicas"),
                },
                [K(DocumentDiscipline.Instalaciones_Electricas)] = new() {
                    new NormativaItem("NOM-001-SEDE-2012", "Instalaciones Eléctricas (utilización)"),
                },
                [K(DocumentDiscipline.Instalaciones_Sanitarias)] = new() {
                    new NormativaItem("NTC-Instalaciones Hidráulicas", "NTC para el Diseño y Ejecución de Instalaciones Hidráulicas y Sanitarias"),
                },
                [K(DocumentDiscipline.Instalaciones_Mecanicas)] = new() {
                    new NormativaItem("NOM-008-ENER", "Eficiencia energética en edificaciones — envolvente de edificios"),
                },
                [K(DocumentDiscipline.Coordinacion)] = new() {
                    new NormativaItem("RCDF", "Reglamento de Construcciones — compatibilización de especialidades"),
                },
            },
        };

        // =====================================================================
        // COLOMBIA — NSR-10 + RETIE/NTC 2050/RETILAP + RAS
        // =====================================================================
        private static NormativaPack Colombia() => new()
        {
            CountryCode = "CO",
            PaisNombre  = "Colombia",
            Verified    = true,
            Generales = new() {
                new NormativaItem("NSR-10", "Reglamento Colombiano de Construcción Sismo Resistente"),
                new NormativaItem("Ley 400 de 1997", "Normas sobre construcciones sismo resistentes"),
                new NormativaItem("Resolución 1409 de 2012", "Reglamento de Seguridad para Trabajo en Alturas"),
            },
            PorDisciplina = new() {
                [K(DocumentDiscipline.Arquitectura)] = new() {
                    new NormativaItem("NTC 6047", "Accesibilidad al medio físico — espacios de servicio al ciudadano"),
                    new NormativaItem("NSR-10 Título J", "Requisitos de protección contra incendios"),
                },
                [K(DocumentDiscipline.Estructuras)] = new() {
                    new NormativaItem("NSR-10 Título A","Requisitos generales de diseño y construcción sismo resistente"),
                    new NormativaItem("NSR-10 Título B","Cargas"),
                    new NormativaItem("NSR-10 Título C","Concreto estructural"),
                    new NormativaItem("NSR-10 Título D","Mampostería estructural"),
                    new NormativaItem("NSR-10 Título F","Estructuras metálicas"),
                },
                [K(DocumentDiscipline.Instalaciones_Electricas)] = new() {
                    new NormativaItem("RETIE", "Reglamento Técnico de Instalaciones Eléctricas"),
                    new NormativaItem("NTC 2050", "Código Eléctrico Colombiano"),
                    new NormativaItem("RETILAP", "Reglamento Técnico de Iluminación y Alumbrado Público"),
                },
                [K(DocumentDiscipline.Instalaciones_Sanitarias)] = new() {
                    new NormativaItem("RAS (Res. 0330/2017)", "Reglamento Técnico del Sector de Agua Potable y Saneamiento Básico"),
                    new NormativaItem("NTC 1500", "Código Colombiano de Fontanería"),
                },
                [K(DocumentDiscipline.Instalaciones_Mecanicas)] = new() {
                    new NormativaItem("NTC 5183", "Ventilación para una calidad aceptable del aire interior"),
                },
                [K(DocumentDiscipline.Coordinacion)] = new() {
                    new NormativaItem("NSR-10", "Reglamento Colombiano de Construcción Sismo Resistente — coordinación"),
                },
            },
        };

        // =====================================================================
        // CHILE — LGUC/OGUC + NCh
        // =====================================================================
        private static NormativaPack Chile() => new()
        {
            CountryCode = "CL",
            PaisNombre  = "Chile",
            Verified    = true,
            Generales = new() {
                new NormativaItem("LGUC", "Ley General de Urbanismo y Construcciones"),
                new NormativaItem("OGUC", "Ordenanza General de Urbanismo y Construcciones"),
                new NormativaItem("D.S. 594", "Condiciones sanitarias y ambientales básicas en los lugares de trabajo"),
            },
            PorDisciplina = new() {
                [K(DocumentDiscipline.Arquitectura)] = new() {
                    new NormativaItem("OGUC Título 4", "De la arquitectura"),
                    new NormativaItem("D.S. 50 (2015)", "Accesibilidad universal (modifica la OGUC)"),
                },
                [K(DocumentDiscipline.Estructuras)] = new() {
                    new NormativaItem("NCh433",   "Diseño sísmico de edificios"),
                    new NormativaItem("NCh1537",  "Diseño estructural — Cargas permanentes y sobrecargas de uso"),
                    new NormativaItem("NCh430",   "Hormigón armado — Requisitos de diseño y cálculo"),
                    new NormativaItem("NCh427",   "Construcción de estructuras de acero"),
                },
                [K(DocumentDiscipline.Instalaciones_Electricas)] = new() {
                    new NormativaItem("NCh Elec. 4/2003", "Electricidad — Instalaciones de consumo en baja tensión"),
                },
                [K(DocumentDiscipline.Instalaciones_Sanitarias)] = new() {
                    new NormativaItem("RIDAA (D.S. 50/2003)", "Reglamento de Instalaciones Domiciliarias de Agua Potable y Alcantarillado"),
                    new NormativaItem("NCh1105", "Ingeniería sanitaria — Alcantarillado de aguas residuales"),
                },
                [K(DocumentDiscipline.Instalaciones_Mecanicas)] = new() {
                    new NormativaItem("OGUC Título 4", "Requisitos de ventilación y acondicionamiento"),
                },
                [K(DocumentDiscipline.Coordinacion)] = new() {
                    new NormativaItem("OGUC", "Ordenanza General de Urbanismo y Construcciones — coordinación"),
                },
            },
        };

        // =====================================================================
        // ARGENTINA — CIRSOC
        // =====================================================================
        private static NormativaPack Argentina() => new()
        {
            CountryCode = "AR",
            PaisNombre  = "Argentina",
            Verified    = true,
            Generales = new() {
                new NormativaItem("Reglamentos CIRSOC", "Reglamentos Argentinos de Construcciones (CIRSOC / INPRES-CIRSOC)"),
                new NormativaItem("Decreto 911/96", "Reglamento de Higiene y Seguridad para la Industria de la Construcción"),
            },
            PorDisciplina = new() {
                [K(DocumentDiscipline.Arquitectura)] = new() {
                    new NormativaItem("Código de Edificación (CABA)", "Código de Edificación de la Ciudad de Buenos Aires"),
                    new NormativaItem("Ley 962 (CABA)", "Accesibilidad física para todos"),
                },
                [K(DocumentDiscipline.Estructuras)] = new() {
                    new NormativaItem("CIRSOC 101", "Reglamento Argentino de Cargas Permanentes y Sobrecargas Mínimas"),
                    new NormativaItem("INPRES-CIRSOC 103", "Reglamento Argentino para Construcciones Sismorresistentes"),
                    new NormativaItem("CIRSOC 201", "Reglamento Argentino de Estructuras de Hormigón"),
                    new NormativaItem("CIRSOC 301", "Reglamento Argentino de Estructuras de Acero para Edificios"),
                },
                [K(DocumentDiscipline.Instalaciones_Electricas)] = new() {
                    new NormativaItem("AEA 90364", "Reglamentación para la Ejecución de Instalaciones Eléctricas en Inmuebles"),
                },
                [K(DocumentDiscipline.Instalaciones_Sanitarias)] = new() {
                    new NormativaItem("Normas ENOHSA", "Normas de estudio, diseño y ejecución de obras de agua y saneamiento"),
                },
                [K(DocumentDiscipline.Coordinacion)] = new() {
                    new NormativaItem("Reglamentos CIRSOC", "Reglamentos Argentinos de Construcciones — coordinación"),
                },
            },
        };

        // =====================================================================
        // ESPAÑA — CTE
        // =====================================================================
        private static NormativaPack Spain() => new()
        {
            CountryCode = "ES",
            PaisNombre  = "España",
            Verified    = true,
            Generales = new() {
                new NormativaItem("CTE", "Código Técnico de la Edificación"),
                new NormativaItem("Ley 31/1995", "Prevención de Riesgos Laborales"),
                new NormativaItem("R.D. 1627/1997", "Disposiciones mínimas de seguridad y salud en obras de construcción"),
            },
            PorDisciplina = new() {
                [K(DocumentDiscipline.Arquitectura)] = new() {
                    new NormativaItem("CTE DB-SUA", "Seguridad de utilización y accesibilidad"),
                    new NormativaItem("CTE DB-SI", "Seguridad en caso de incendio"),
                },
                [K(DocumentDiscipline.Estructuras)] = new() {
                    new NormativaItem("Código Estructural (R.D. 470/2021)", "Instrucción para el proyecto y ejecución de estructuras"),
                    new NormativaItem("CTE DB-SE",     "Seguridad estructural"),
                    new NormativaItem("CTE DB-SE-AE",  "Acciones en la edificación"),
                    new NormativaItem("CTE DB-SE-C",   "Cimientos"),
                    new NormativaItem("NCSE-02",       "Norma de Construcción Sismorresistente"),
                },
                [K(DocumentDiscipline.Instalaciones_Electricas)] = new() {
                    new NormativaItem("REBT (R.D. 842/2002)", "Reglamento Electrotécnico para Baja Tensión"),
                },
                [K(DocumentDiscipline.Instalaciones_Sanitarias)] = new() {
                    new NormativaItem("CTE DB-HS 4", "Suministro de agua"),
                    new NormativaItem("CTE DB-HS 5", "Evacuación de aguas"),
                },
                [K(DocumentDiscipline.Instalaciones_Mecanicas)] = new() {
                    new NormativaItem("RITE", "Reglamento de Instalaciones Térmicas en los Edificios"),
                    new NormativaItem("CTE DB-HE", "Ahorro de energía"),
                },
                [K(DocumentDiscipline.Coordinacion)] = new() {
                    new NormativaItem("CTE", "Código Técnico de la Edificación — coordinación de proyectos"),
                },
            },
        };

        // =====================================================================
        // BRASIL — NR-18 + ABNT NBR
        // =====================================================================
        private static NormativaPack Brazil() => new()
        {
            CountryCode = "BR",
            PaisNombre  = "Brasil",
            Verified    = true,
            Generales = new() {
                new NormativaItem("NR-18", "Segurança e Saúde no Trabalho na Indústria da Construção"),
                new NormativaItem("NBR 15575", "Edificações habitacionais — Desempenho"),
            },
            PorDisciplina = new() {
                [K(DocumentDiscipline.Arquitectura)] = new() {
                    new NormativaItem("NBR 9050", "Acessibilidade a edificações, mobiliário, espaços e equipamentos urbanos"),
                    new NormativaItem("NBR 9077", "Saídas de emergência em edifícios"),
                },
                [K(DocumentDiscipline.Estructuras)] = new() {
                    new NormativaItem("NBR 6118", "Projeto de estruturas de concreto — Procedimento"),
                    new NormativaItem("NBR 6120", "Ações para o cálculo de estruturas de edificações"),
                    new NormativaItem("NBR 6123", "Forças devidas ao vento em edificações"),
                    new NormativaItem("NBR 8800", "Projeto de estruturas de aço e mistas de aço e concreto de edifícios"),
                },
                [K(DocumentDiscipline.Instalaciones_Electricas)] = new() {
                    new NormativaItem("NBR 5410", "Instalações elétricas de baixa tensão"),
                    new NormativaItem("NBR 5419", "Proteção contra descargas atmosféricas"),
                },
                [K(DocumentDiscipline.Instalaciones_Sanitarias)] = new() {
                    new NormativaItem("NBR 5626", "Sistemas prediais de água fria e água quente"),
                    new NormativaItem("NBR 8160", "Sistemas prediais de esgoto sanitário"),
                    new NormativaItem("NBR 10844", "Instalações prediais de águas pluviais"),
                },
                [K(DocumentDiscipline.Instalaciones_Mecanicas)] = new() {
                    new NormativaItem("NBR 16401", "Instalações de ar-condicionado — Sistemas centrais e unitários"),
                },
                [K(DocumentDiscipline.Coordinacion)] = new() {
                    new NormativaItem("NBR 15575", "Edificações habitacionais — Desempenho — compatibilização"),
                },
            },
        };

        // =====================================================================
        // ECUADOR — NEC
        // =====================================================================
        private static NormativaPack Ecuador() => new()
        {
            CountryCode = "EC",
            PaisNombre  = "Ecuador",
            Verified    = true,
            Generales = new() {
                new NormativaItem("NEC", "Norma Ecuatoriana de la Construcción"),
                new NormativaItem("Decreto Ejecutivo 2393", "Reglamento de Seguridad y Salud de los Trabajadores"),
            },
            PorDisciplina = new() {
                [K(DocumentDiscipline.Arquitectura)] = new() {
                    new NormativaItem("NEC-HS-AU", "Accesibilidad Universal"),
                    new NormativaItem("NEC-HS-CI", "Contra Incendios"),
                },
                [K(DocumentDiscipline.Estructuras)] = new() {
                    new NormativaItem("NEC-SE-CG", "Cargas (No Sísmicas)"),
                    new NormativaItem("NEC-SE-DS", "Peligro Sísmico — Diseño Sismo Resistente"),
                    new NormativaItem("NEC-SE-HM", "Estructuras de Hormigón Armado"),
                    new NormativaItem("NEC-SE-AC", "Estructuras de Acero"),
                    new NormativaItem("NEC-SE-MP", "Mampostería Estructural"),
                    new NormativaItem("NEC-SE-GC", "Geotecnia y Cimentaciones"),
                },
                [K(DocumentDiscipline.Instalaciones_Electricas)] = new() {
                    new NormativaItem("NEC-SB-IE", "Instalaciones Eléctricas"),
                },
                [K(DocumentDiscipline.Instalaciones_Sanitarias)] = new() {
                    new NormativaItem("NEC — Norma Hidrosanitaria", "Diseño de instalaciones de agua potable y sanitarias"),
                    new NormativaItem("NTE INEN 1108", "Agua potable — Requisitos"),
                },
                [K(DocumentDiscipline.Instalaciones_Mecanicas)] = new() {
                    new NormativaItem("NEC-HS-EE", "Eficiencia Energética en la Construcción"),
                },
                [K(DocumentDiscipline.Coordinacion)] = new() {
                    new NormativaItem("NEC", "Norma Ecuatoriana de la Construcción — coordinación"),
                },
            },
        };

        // =====================================================================
        // BOLIVIA — Normas Bolivianas / CBH / GBDS
        // =====================================================================
        private static NormativaPack Bolivia() => new()
        {
            CountryCode = "BO",
            PaisNombre  = "Bolivia",
            Verified    = true,
            Generales = new() {
                new NormativaItem("Normas Bolivianas (IBNORCA)", "Instituto Boliviano de Normalización y Calidad"),
                new NormativaItem("Ley 16998", "Ley General de Higiene, Seguridad Ocupacional y Bienestar"),
            },
            PorDisciplina = new() {
                [K(DocumentDiscipline.Arquitectura)] = new() {
                    new NormativaItem("Ley 223", "Ley General para Personas con Discapacidad — accesibilidad"),
                },
                [K(DocumentDiscipline.Estructuras)] = new() {
                    new NormativaItem("CBH-87", "Código Boliviano del Hormigón Armado"),
                    new NormativaItem("GBDS 2020", "Guía Boliviana de Diseño Sísmico"),
                },
                [K(DocumentDiscipline.Instalaciones_Electricas)] = new() {
                    new NormativaItem("NB 777", "Diseño y construcción de instalaciones eléctricas interiores en baja tensión"),
                },
                [K(DocumentDiscipline.Instalaciones_Sanitarias)] = new() {
                    new NormativaItem("NB 689", "Instalaciones de agua — Diseño para sistemas de agua potable"),
                    new NormativaItem("NB 688", "Instalaciones sanitarias — Alcantarillado sanitario, pluvial y tratamiento"),
                },
                [K(DocumentDiscipline.Coordinacion)] = new() {
                    new NormativaItem("Normas Bolivianas (IBNORCA)", "Compatibilización de especialidades"),
                },
            },
        };

        // =====================================================================
        // CANADÁ — NBC + CSA
        // =====================================================================
        private static NormativaPack Canada() => new()
        {
            CountryCode = "CA",
            PaisNombre  = "Canadá",
            Verified    = true,
            Generales = new() {
                new NormativaItem("NBC", "National Building Code of Canada"),
                new NormativaItem("National Fire Code of Canada", "Code national de prévention des incendies du Canada"),
                new NormativaItem("Canada Labour Code Part II", "Occupational health and safety (construction) — federal/provincial OHS"),
            },
            PorDisciplina = new() {
                [K(DocumentDiscipline.Arquitectura)] = new() {
                    new NormativaItem("CSA B651", "Accessible design for the built environment"),
                    new NormativaItem("NBC Part 3", "Fire protection, occupant safety and accessibility"),
                },
                [K(DocumentDiscipline.Estructuras)] = new() {
                    new NormativaItem("NBC Part 4", "Structural design"),
                    new NormativaItem("CSA A23.3", "Design of concrete structures"),
                    new NormativaItem("CSA S16", "Design of steel structures"),
                    new NormativaItem("CSA S304", "Design of masonry structures"),
                },
                [K(DocumentDiscipline.Instalaciones_Electricas)] = new() {
                    new NormativaItem("CSA C22.1", "Canadian Electrical Code, Part I"),
                },
                [K(DocumentDiscipline.Instalaciones_Sanitarias)] = new() {
                    new NormativaItem("NPC", "National Plumbing Code of Canada"),
                },
                [K(DocumentDiscipline.Instalaciones_Mecanicas)] = new() {
                    new NormativaItem("NECB", "National Energy Code of Canada for Buildings"),
                    new NormativaItem("ASHRAE 62.1", "Ventilation for Acceptable Indoor Air Quality"),
                },
                [K(DocumentDiscipline.Coordinacion)] = new() {
                    new NormativaItem("NBC", "National Building Code of Canada — coordination of trades"),
                },
            },
        };

        // =====================================================================
        // EUROPA — Eurocódigos (EN 1990/1998), EPBD, DIRECTIVE 92/57/EEC
        // Se usa para países europeos que no tengan paquete específico.
        // =====================================================================
        private static NormativaPack Europe(string cc) => new()
        {
            CountryCode = cc,
            PaisNombre  = CountryName(cc),
            Verified    = true,
            Generales = new() {
                new NormativaItem("EN 1990 (Eurocode)", "Basis of structural design"),
                new NormativaItem("National Annex (NA)", "National Annex to the Eurocodes — country-specific parameters"),
                new NormativaItem("Directive 92/57/EEC", "Minimum safety and health requirements at construction sites"),
                new NormativaItem("Directive 2010/31/EU (EPBD)", "Energy Performance of Buildings"),
            },
            PorDisciplina = new() {
                [K(DocumentDiscipline.Arquitectura)] = new() {
                    new NormativaItem("EN 17210", "Accessibility and usability of the built environment"),
                },
                [K(DocumentDiscipline.Estructuras)] = new() {
                    new NormativaItem("EN 1991 (Eurocode 1)", "Actions on structures"),
                    new NormativaItem("EN 1992 (Eurocode 2)", "Design of concrete structures"),
                    new NormativaItem("EN 1993 (Eurocode 3)", "Design of steel structures"),
                    new NormativaItem("EN 1996 (Eurocode 6)", "Design of masonry structures"),
                    new NormativaItem("EN 1997 (Eurocode 7)", "Geotechnical design"),
                    new NormativaItem("EN 1998 (Eurocode 8)", "Design of structures for earthquake resistance"),
                },
                [K(DocumentDiscipline.Instalaciones_Electricas)] = new() {
                    new NormativaItem("HD 60364 / IEC 60364","Low-voltage electrical installations"),
                },
                [K(DocumentDiscipline.Instalaciones_Sanitarias)] = new() {
                    new NormativaItem("EN 806", "Installations conveying water for human consumption inside buildings"),
                    new NormativaItem("EN 12056", "Gravity drainage systems inside buildings"),
                },
                [K(DocumentDiscipline.Instalaciones_Mecanicas)] = new() {
                    new NormativaItem("EN 12831", "Energy performance of buildings — Method for calculation of the design heat load"),
                    new NormativaItem("EN 16798", "Energy performance of buildings — Ventilation and indoor environment"),
                },
                [K(DocumentDiscipline.Coordinacion)] = new() {
                    new NormativaItem("EN 1990 (Eurocode)", "Basis of structural design — coordination"),
                },
            },
        };

        // =====================================================================
        // GENÉRICO — ISO/ILO/IEC — para países sin norma propia en el plugin y fuera
        // de Europa.
        // =====================================================================
        private static NormativaPack International(string cc) => new()
        {
            CountryCode = cc,
            PaisNombre  = CountryName(cc),
            Verified    = false,
            Generales = new() {
                new NormativaItem("ISO 2394", "General principles on reliability for structures"),
                new NormativaItem("ILO C167", "Safety and Health in Construction Convention (International Labour Organization)"),
                new NormativaItem("(local)", "National building code / regulations in force — verify with the local authority"),
            },
            PorDisciplina = new() {
                [K(DocumentDiscipline.Arquitectura)] = new() {
                    new NormativaItem("ISO 21542", "Building construction — Accessibility and usability of the built environment"),
                },
                [K(DocumentDiscipline.Estructuras)] = new() {
                    new NormativaItem("ISO 2394", "General principles on reliability for structures"),
                    new NormativaItem("(model code)", "Adopt the applicable national structural code (Eurocode / ACI 318 / IBC)"),
                },
                [K(DocumentDiscipline.Instalaciones_Electricas)] = new() {
                    new NormativaItem("IEC 60364", "Low-voltage electrical installations"),
                },
                [K(DocumentDiscipline.Instalaciones_Sanitarias)] = new() {
                    new NormativaItem("ISO 24521", "Drinking water and wastewater services — basic on-site domestic services"),
                },
                [K(DocumentDiscipline.Instalaciones_Mecanicas)] = new() {
                    new NormativaItem("ISO 16813", "Building environment design — Indoor environment — General principles"),
                },
            },
        };

        // =====================================================================
        // Países con marco normativo incorporado en el motor (sin JSON externo).
        // =====================================================================
        public static readonly IReadOnlyList<string> BuiltInCountryCodes = new[] {
            "PE","US","MX","CO","CL","AR","EC","BO","BR","ES","CA"
        };

        /// <summary>
        /// European codes that have no specific pack and receive Europe(cc) instead. The comparer
        /// ignores case, although GetForCountry already upper-cases its input. Both GB and UK are
        /// listed, so either spelling reaches the Eurocode pack. A code listed here and also in
        /// BuiltIn would still get its own pack, because BuiltIn is tried first.
        /// </summary>
        private static readonly HashSet<string> EurocodeCountries = new(
            new[] { "AT","BE","BG","HR","CY","CZ","DK","EE","FI","FR","DE","GR","HU","IE",
                    "IT","LV","LT","LU","MT","NL","PL","PT","RO","SK","SI","SE","IS","LI","NO",
                    "CH","GB","UK","RS","ME","MK","AL","BA" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds a one-item list with the placeholder code CÓDIGO and the given example title.
        /// BlankTemplate calls it once per discipline, so each discipline gets its own list
        /// instance.
        /// </summary>
        internal static List<NormativaItem> PlaceholderItems(string ejemplo) =>
            new() { new NormativaItem("CÓDIGO", ejemplo) };

        /// <summary>
        /// Returns the same enum member name as K. Peru keys its disciplines through this helper
        /// and the other packs use K, and both produce identical keys. Because it is internal,
        /// other types in the assembly can build matching keys.
        /// </summary>
        internal static string DisciplineKey(DocumentDiscipline d) => d.ToString();
    }
}
