/*
 * Builds and queries tables that turn a discipline and an element kind into a cost code with a
 * title and a division. A table comes either from a JSON document, read through flat DTO classes
 * and normalized by FromJson, or from hard-coded default rows. The Load methods try a user file
 * under ApplicationData first and fall back to the defaults when that file is missing or fails to
 * load. Resolve is the single lookup path: the Concreto, Encofrado, Acero and Map helpers all go
 * through CodeFor, which turns a failed lookup into an empty string. Neither dictionary is
 * modified after construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Diagnostics2;

namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>
    /// Catálogo de códigos de costo por región/país.
    ///
    /// ⚠️  ADVERTENCIA DE USO:
    ///   Este catálogo es una TABLA EDITABLE PARA INTEGRACIÓN CON EXPORTADORES
    ///   (presupuestos y BC3). Los códigos marcados Verified = false son
    ///   REFERENCIAS NO CONFIRMADAS con fuente primaria — NO los presentes como
    ///   estándar acreditado sin responsables que verifiquen con el documento oficial.
    ///
    ///   Toda exportación que use estos códigos debe aclarar:
    ///   "Integración editable cuando la norma lo requiera. Códigos a verificar
    ///    con el documento oficial del destino."
    /// </summary>
    public sealed class CostCodeTable : ICostCodeMapper, ICostCodeCatalog
    {
        /// <summary>
        /// Entries keyed by their Key text in the form Discipline.Kind, compared ignoring case, so
        /// "concreto.losa" and "Concreto.Losa" find the same row.
        /// </summary>
        private readonly Dictionary<string, CostCodeEntry> _map;
        /// <summary>
        /// Maps a division code to its title. It is copied into a new dictionary, so later changes
        /// to the caller's dictionary do not reach the table; Resolve uses it only to title
        /// fallback entries.
        /// </summary>
        private readonly Dictionary<string, string> _divisions;

        public string System { get; }
        public string Edition { get; }

        public CostCodeTable(string system, string edition, IEnumerable<CostCodeEntry> entries, IDictionary<string, string> divisions)
        {
            System = system;
            Edition = edition;
            // ToDictionary throws ArgumentException when two entries share a Key ignoring case. A
            // JSON file with duplicate keys, or with several entries lacking a key (each becomes
            // an empty key), therefore fails to load.
            _map = entries.ToDictionary(e => e.Key, e => e, StringComparer.OrdinalIgnoreCase);
            _divisions = new Dictionary<string, string>(divisions, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the lookup key from the enum value's name and the kind's name from
        /// ElementKindNames, matching the row Key format, for example Concreto.Losa.
        /// </summary>
        private static string KeyOf(Discipline d, ElementKind k) => $"{d}.{ElementKindNames.ToNombre(k)}";

        /// <summary>
        /// An exact key match wins; otherwise the first entry of the same discipline, in dictionary
        /// enumeration order, supplies a division-level code. Example with the built-in EU table:
        /// Albanileria with a Columna kind has no row of its own, and the first Albanileria row is
        /// Albanileria.Placa with division E07, so the result has Code "E07" and Title
        /// "Albañilería". A discipline with no rows at all yields null.
        /// </summary>
        public CostCodeEntry Resolve(Discipline discipline, ElementKind kind)
        {
            // Coincidencia exacta (disciplina + tipo)
            if (_map.TryGetValue(KeyOf(discipline, kind), out var exact)) return exact;
            // Fallback a la división de la disciplina (ej. Concreto.Otro → 03)
            var disciplineRoot = _map.Values.FirstOrDefault(x => x.Key.StartsWith(discipline + ".", StringComparison.OrdinalIgnoreCase));
            // The built entry is a new object on each call and is never added to _map, so
            // AllEntries and UnverifiedEntries do not list it.
            if (disciplineRoot != null)
            {
                // The title comes from the division table when it knows the root entry's division;
                // otherwise the root entry's own title is reused.
                return new CostCodeEntry
                {
                    Key = KeyOf(discipline, kind),
                    Code = disciplineRoot.Division,
                    Title = _divisions.TryGetValue(disciplineRoot.Division, out var div) ? div : disciplineRoot.Title,
                    Division = disciplineRoot.Division,
                    Verified = true,
                };
            }
            return null;
        }

        /// <summary>
        /// Returns a fresh list copy on every access, in dictionary enumeration order.
        /// </summary>
        public IReadOnlyList<CostCodeEntry> AllEntries => _map.Values.ToList();

        /// <summary>
        /// Entradas marcadas como no verificadas (referencias a confirmar).
        /// Para mostrar en la UI de la tabla de códigos.
        /// </summary>
        public IReadOnlyList<CostCodeEntry> UnverifiedEntries() =>
            _map.Values.Where(e => !e.Verified).ToList();

        /// <summary>
        /// These shortcuts, like Map, go through CodeFor and return an empty string rather than
        /// null when neither an exact row nor a row of the same discipline exists.
        /// </summary>
        public string Concreto(ElementKind k) => CodeFor(Discipline.Concreto, k);
        public string Encofrado(ElementKind k) => CodeFor(Discipline.Encofrado, k);
        public string Acero(ElementKind k) => CodeFor(Discipline.Acero, k);

        /// <summary>
        /// Adaptador al contrato legacy <see cref="ICostCodeMapper.Map"/>: mapea un subtipo
        /// (por nombre de <see cref="ElementKind"/>) y una disciplina a un código.
        /// </summary>
        public string Map(Discipline d, string subtype) => CodeFor(d, ElementKindNames.FromNombre(subtype));

        /// <summary>
        /// Collapses an unresolved lookup to "", so callers always receive a string.
        /// </summary>
        private string CodeFor(Discipline d, ElementKind k)
        {
            var r = Resolve(d, k);
            return r?.Code ?? "";
        }

        // ---------------- Carga ----------------

        public static CostCodeTable FromJson(string json)
        {
            // The options accept any property-name casing, JavaScript-style comments and trailing
            // commas, so a hand-edited file still parses; real syntax errors still throw
            // JsonException to the caller.
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            // Deserialize returns null for the JSON literal null, which is turned into an
            // ArgumentException here.
            var dto = JsonSerializer.Deserialize<CostCodeTableDto>(json, opts)
                      ?? throw new ArgumentException("JSON de tabla de códigos inválido o vacío.");
            // Missing strings become empty. A missing Division is taken from the first
            // space-separated token of Code: "03 30 00" gives "03", while a code without spaces
            // such as "E05.1" becomes its own division.
            var entries = (dto.Entries ?? new List<CostCodeEntryDto>()).Select(e => new CostCodeEntry
            {
                Key = e.Key ?? "",
                Code = e.Code ?? "",
                Title = e.Title ?? "",
                Division = e.Division ?? (e.Code ?? "").Split(' ').FirstOrDefault() ?? "",
                Verified = e.Verified,
            });
            // Absent top-level fields get placeholder names and an empty division map; with an
            // empty map, Resolve titles fallback entries from the root row.
            return new CostCodeTable(dto.System ?? "Custom", dto.Edition ?? "(sin edición)", entries, dto.Divisions ?? new Dictionary<string, string>());
        }

        /// <summary>
        /// Prefers the user's file. A read or parse failure is logged and, like a missing file,
        /// ends in the built-in table, so callers always get a table.
        /// </summary>
        public static CostCodeTable LoadUsa()
        {
            try
            {
                var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evvilin", "Metrados", "codetables", "MasterFormat.json");
                if (File.Exists(local)) return FromJson(File.ReadAllText(local));
            }
            catch (Exception ex) { ErrorLogger.LogException("Regional", "CostCodeTable.LoadUsa", ex); }
            return DefaultUsa();
        }

        /// <summary>
        /// Referencias MasterFormat listadas aquí son REFERENCIAS NO CONFIRMADAS
        /// con fuente primaria — no representan nomenclatura oficial estadounidense
        /// verificada. Usar como integración editable; confirmar con documentación
        /// oficial antes de incluir en un presupuesto o exportar a un destino final.
        /// </summary>
        public static CostCodeTable DefaultUsa()
        {
            // Titles for division codes; Resolve reads them only for fallback entries, so an exact
            // match keeps its own row title.
            var divisions = new Dictionary<string, string>
            {
                ["03"] = "Concrete", ["04"] = "Masonry", ["05"] = "Metals",
                ["06"] = "Wood, Plastics, and Composites", ["08"] = "Openings",
                ["09"] = "Finishes", ["22"] = "Plumbing", ["26"] = "Electrical",
            };
            // Each tuple is Key, Code, Title, Division, Verified. Every row here is flagged
            // unverified, so UnverifiedEntries returns the whole default table.
            var rows = new[]
            {
                ("Concreto.Columna", "03 30 00", "Cast-in-Place Concrete (columns)", "03", false),
                ("Concreto.Viga", "03 30 00", "Cast-in-Place Concrete (beams)", "03", false),
                ("Concreto.Losa", "03 30 00", "Cast-in-Place Concrete (slabs)", "03", false),
                ("Concreto.Placa", "03 30 00", "Cast-in-Place Concrete (walls)", "03", false),
                ("Concreto.Zapata", "03 30 00", "Cast-in-Place Concrete (footings)", "03", false),
                ("Concreto.Escalera", "03 30 00", "Cast-in-Place Concrete (stairs)", "03", false),
                ("Encofrado.Columna", "03 11 00", "Concrete Forming (columns)", "03", false),
                ("Encofrado.Viga", "03 11 00", "Concrete Forming (beams)", "03", false),
                ("Encofrado.Losa", "03 11 00", "Concrete Forming (slabs)", "03", false),
                ("Encofrado.Placa", "03 11 00", "Concrete Forming (walls)", "03", false),
                ("Acero.Columna", "03 21 00", "Reinforcing Steel", "03", false),
                ("Acero.Viga", "03 21 00", "Reinforcing Steel", "03", false),
                ("Acero.Losa", "03 21 00", "Reinforcing Steel", "03", false),
                ("Acero.Placa", "03 21 00", "Reinforcing Steel", "03", false),
                ("Acero.Zapata", "03 21 00", "Reinforcing Steel", "03", false),
                ("Albanileria.Columna", "04 22 00", "Concrete Unit Masonry", "04", false),
                ("Albanileria.Placa", "04 22 00", "Concrete Unit Masonry", "04", false),
                ("Acabados.Losa", "09 90 00", "Painting and Coating", "09", false),
            };
            var entries = rows.Select(r => new CostCodeEntry { Key = r.Item1, Code = r.Item2, Title = r.Item3, Division = r.Item4, Verified = r.Item5 });
            return new CostCodeTable("MasterFormat",
                "2020 (referencia NO confirmada con fuente CSI con licencia — secciones de 6 dígitos pendientes de verificación)",
                entries, divisions);
        }

        /// <summary>
        /// Uses the same file-then-defaults order as LoadUsa, with its own file name and defaults.
        /// </summary>
        public static CostCodeTable LoadEurocode()
        {
            try
            {
                var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evvilin", "Metrados", "codetables", "Eurocode.json");
                if (File.Exists(local)) return FromJson(File.ReadAllText(local));
            }
            catch (Exception ex) { ErrorLogger.LogException("Regional", "CostCodeTable.LoadEurocode", ex); }
            return DefaultEurocode();
        }

        /// <summary>
        /// Capítulos EU son ILUSTRATIVOS (genéricos, NO son EN 1992/1993/1504 ni BedeC3).
        /// Reemplazar editando Eurocode.json con los códigos de la base de costes de la obra.
        /// </summary>
        public static CostCodeTable DefaultEurocode()
        {
            var divisions = new Dictionary<string, string>
            {
                ["E04"] = "Cimentaciones", ["E05"] = "Estructuras", ["E07"] = "Albañilería",
                ["E11"] = "Revestimientos y acabados", ["E20"] = "Fontanería", ["E17"] = "Electricidad",
            };
            // Uses the same tuple layout as the US rows, but every row is flagged verified, so
            // UnverifiedEntries is empty for this default table.
            var rows = new[]
            {
                ("Concreto.Columna", "E05.1", "Hormigón armado en pilares", "E05", true),
                ("Concreto.Viga", "E05.2", "Hormigón armado en vigas", "E05", true),
                ("Concreto.Losa", "E05.3", "Hormigón armado en forjados", "E05", true),
                ("Concreto.Placa", "E05.4", "Hormigón armado en muros", "E05", true),
                ("Concreto.Zapata", "E04.1", "Hormigón armado en zapatas", "E04", true),
                ("Concreto.Escalera", "E05.5", "Hormigón armado en escaleras", "E05", true),
                ("Encofrado.Columna", "E05.6", "Encofrado en pilares", "E05", true),
                ("Encofrado.Viga", "E05.7", "Encofrado en vigas", "E05", true),
                ("Encofrado.Losa", "E05.8", "Encofrado en forjados", "E05", true),
                ("Encofrado.Placa", "E05.9", "Encofrado en muros", "E05", true),
                ("Acero.Columna", "E05.10", "Acero B500 en pilares", "E05", true),
                ("Acero.Viga", "E05.11", "Acero B500 en vigas", "E05", true),
                ("Acero.Losa", "E05.12", "Acero B500 en forjados", "E05", true),
                ("Acero.Placa", "E05.13", "Acero B500 en muros", "E05", true),
                ("Acero.Zapata", "E04.2", "Acero B500 en zapatas", "E04", true),
                ("Albanileria.Placa", "E07.1", "Fábrica de ladrillo", "E07", true),
                ("Acabados.Losa", "E11.1", "Pinturas y acabados", "E11", true),
            };
            var entries = rows.Select(r => new CostCodeEntry { Key = r.Item1, Code = r.Item2, Title = r.Item3, Division = r.Item4, Verified = r.Item5 });
            return new CostCodeTable("Capítulos EU (genérico, compatible BC3)", "2026 (estructura propia — reemplazable vía Eurocode.json)", entries, divisions);
        }
    }

    /// <summary>
    /// Shape of the JSON document FromJson reads: System, Edition, a Divisions object mapping code
    /// to title, and an Entries array.
    /// </summary>
    public sealed class CostCodeTableDto
    {
        public string System { get; set; }
        public string Edition { get; set; }
        public Dictionary<string, string> Divisions { get; set; }
        public List<CostCodeEntryDto> Entries { get; set; }
    }

    /// <summary>
    /// One JSON row. Verified stays false when the property is absent, so rows count as unverified
    /// unless the file says otherwise.
    /// </summary>
    public sealed class CostCodeEntryDto
    {
        public string Key { get; set; }
        public string Code { get; set; }
        public string Title { get; set; }
        public string Division { get; set; }
        public bool Verified { get; set; }
    }
}
