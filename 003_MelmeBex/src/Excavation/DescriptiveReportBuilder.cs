/*
 * Builds a format-free report model from a project's technical model. It resolves the language and
 * culture, picks the disciplines to cover in a fixed order, fills the identification fields and
 * localized labels, then appends the sections one after another. All localized text goes through
 * the L lambda, and paragraphs made with New also get the shared tokens dictionary substituted, so
 * tokens must be filled before the first section is added. The discipline text, the normativa
 * list, the per-discipline subsections and the master table all draw on the same especialidades
 * list, so the selection rules apply to every section alike.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Quantities;
using App.Resources;
using MelmeBex.Models.MemoriaDescriptiva;
using MelmeBex.Models.MemoriaDescriptiva.Regional;

namespace Excavation
{
    /// <summary>
    /// Convierte el <see cref="MemoriaModel"/> (datos técnicos) en un
    /// <see cref="ReportMetadata"/> (estructura documental) sin ningún formato.
    /// </summary>
    public sealed class DescriptiveReportBuilder
    {
        /// <summary>Crea el documento estructurado a partir del modelo técnico.</summary>
        public ReportMetadata Build(MemoriaModel model, MemoriaConfig options)
        {
            if (model == null) throw new ArgumentNullException("model");
            if (options == null) throw new ArgumentNullException("options");

            // When the options give no language code, a fallback code from StringTable is used,
            // and the chosen code is also stored on the document.
            var lang = string.IsNullOrWhiteSpace(options.LanguageCode) ? StringTable.DecodedString395() : options.LanguageCode;
            // L closes over lang, so every lookup here and in the helpers it is passed to uses one
            // language.
            Func<string, string> L = (key) => LocaleResolver.Localize(lang, key);

            // The culture drives date and number formatting; a blank or unknown culture name
            // yields InvariantCulture instead of throwing.
            var culture = CultureFromName(model.Region.CultureName);
            var p = model.Proyecto;

            // Disciplinas a incluir (las seleccionadas, o las que tienen datos).
            var ordenCompleto = new[]
            {
                DocumentDiscipline.Arquitectura,
                DocumentDiscipline.Estructuras,
                DocumentDiscipline.Instalaciones_Sanitarias,
                DocumentDiscipline.Instalaciones_Electricas,
                DocumentDiscipline.Instalaciones_Mecanicas,
                DocumentDiscipline.Coordinacion
            };
            // An explicit selection wins; only when it is empty are the disciplines present in
            // model.Especialidades used, so model data for Estructuras and Coordinacion alone
            // selects just those two.
            var seleccion = options.DisciplinasSeleccionadas.Count > 0
                ? options.DisciplinasSeleccionadas
                : new HashSet<DocumentDiscipline>(model.Especialidades.Select(e => e.Disciplina));

            // Iterating ordenCompleto rather than the selection fixes the output order and drops
            // any discipline not listed there; a selected discipline with no model entry gets a
            // placeholder with only Disciplina and Nombre set, and if the model repeats a
            // discipline only the first entry is used.
            var especialidades = ordenCompleto
                .Where(d => seleccion.Contains(d))
                .Select(d => model.Especialidades.FirstOrDefault(e => e.Disciplina == d) ?? new EspecialidadData
                {
                    Disciplina = d,
                    Nombre = L("Discipline." + d.ToString())
                })
                .ToList();
            // Only disciplines with elements feed the normativa consolidation and the master
            // table.
            var especialidadesConDatos = especialidades.Where(e => e.TieneElementos).ToList();

            // If no discipline has elements, all included disciplines are named instead, so
            // {DISCIPLINAS} is empty only when nothing is included.
            var disciplinasTexto = string.Join(", ",
                (especialidadesConDatos.Count > 0 ? especialidadesConDatos : especialidades)
                    .Select(e => L("Discipline." + e.Disciplina.ToString())));

            // Blank identification values become a dash through OrDash, and Firmantes keeps only
            // professionals whose full name is not blank.
            var doc = new ReportMetadata
            {
                Title = L("Title.Memoria"),
                LanguageCode = lang,

                // Identificación
                ProjectName = OrDash(p.NombreProyecto),
                ClientName = OrDash(p.Cliente),
                ContractorName = OrDash(p.Contratista),
                Location = p.UbicacionCompleta(),
                CountryName = model.Region.CountryName,
                FileCode = OrDash(p.CodigoExpediente),
                DateText = p.Fecha.ToString("d", culture),         // fecha localizada
                DateShort = p.Fecha.ToString("yyyy-MM-dd", culture),
                LogoPath = p.LogoPath,

                // Etiquetas
                LblProject = L("Label.Project"),
                LblClient = L("Label.Client"),
                LblContractor = L("Label.Contractor"),
                LblLocation = L("Label.Location"),
                LblCountry = L("Label.Country"),
                LblFile = L("Label.File"),
                LblDate = L("Label.Date"),
                LblPage = L("Label.Page"),
                LblOf = L("Label.Of"),
                TocTitle = L("Title.Contents"),
                FooterText = L("Footer.Confidential"),

                CountryCode = model.Region.CountryCode,
                IncluirIndice = options.IncluirIndice,
                Firmantes = p.Profesionales.Where(f => !string.IsNullOrWhiteSpace(f.NombreCompleto)).Select(f => f.Clone()).ToList()
            };

            // Each key's localized text is stored under that same key; assigning by index means a
            // repeated key overwrites rather than throws.
            foreach (var key in new[]
            {
                StringTable.GetString1521(), StringTable.GetString1522(), StringTable.GetString1523(),
                StringTable.GetString1524(), StringTable.GetString1525(), StringTable.GetString1526(),
                StringTable.GetString1527(), StringTable.GetString1528(), StringTable.GetString1529(),
                StringTable.GetString1530(), StringTable.GetString1531(), StringTable.GetString1532(),
                StringTable.GetString1533()
            })
                doc.Etiquetas[key] = L(key);

            // Tokens {PROYECTO}/{LUGAR}/{CLIENTE}/{CONTRATISTA}/{PAIS}/{DISCIPLINAS}.
            var tokens = new Dictionary<string, string>
            {
                { "{PROYECTO}", doc.ProjectName },
                { "{LUGAR}", doc.Location },
                { "{CLIENTE}", doc.ClientName },
                { "{CONTRATISTA}", doc.ContractorName },
                { "{PAIS}", doc.CountryName },
                { "{DISCIPLINAS}", disciplinasTexto }
            };

            // ---------------- 1. Generalidades ----------------
            doc.Sections.Add(new ReportSection
            {
                Heading = L("Section.Generalities"),
                Blocks =
                {
                    New("Generalities.P1"),
                    New("Generalities.P2"),
                    New("Generalities.P3"),
                    New("Generalities.P4")
                }
            });

            // ---------------- 2. Normativa ----------------
            if (options.IncluirNormativa)
            {
                // Consolidation receives the disciplines with data, or every included discipline
                // when none has data.
                var pack = NormativaRegistry.GetForCountry(model.Region.CountryCode);
                var normas = pack.Consolidar(especialidadesConDatos.Count > 0
                    ? especialidadesConDatos.Select(e => e.Disciplina)
                    : especialidades.Select(e => e.Disciplina));

                var secNorma = new ReportSection { Heading = L("Section.Normativa") };
                secNorma.Blocks.Add(Text("Normativa.Intro"));
                secNorma.Blocks.Add(new BulletList
                {
                    Items = normas.Select(n => n.ToString()).ToList()
                });
                // An unverified pack adds a notice paragraph after the bullet list.
                if (!pack.Verified)
                    secNorma.Blocks.Add(Text("Normativa.PendingVerification"));
                doc.Sections.Add(secNorma);
            }

            // ---------------- 3. Resumen métrico por especialidad ----------------
            var secEsp = new ReportSection { Heading = L("Section.Specialties") };
            // Every included discipline gets a level-2 subsection even without data, so it appears
            // in the report with a not-accounted note.
            foreach (var esp in especialidades)
            {
                var child = new ReportSection
                {
                    Level = 2,
                    Heading = L("Discipline." + esp.Disciplina.ToString())
                };

                if (!esp.TieneElementos)
                {
                    child.Blocks.Add(Text("Specialty.NotAccounted"));
                }
                else
                {
                    // The key is built per discipline, e.g. "Specialty.ItemsEstructuras", and {N}
                    // becomes the total in N0 with the culture, e.g. 1234 gives "1,234" under
                    // en-US; the shared tokens are replaced before {N}.
                    child.Blocks.Add(New("Specialty.Items" + esp.Disciplina.ToString(), "{N}", esp.TotalElementos.ToString("N0", culture)));

                    // Levels and materials are joined with a localized "plus N" suffix when the
                    // model reports omitted entries.
                    if (esp.Niveles.Count > 0)
                        child.Blocks.Add(New("Specialty.Levels", "{LIST}", JoinWithCap(esp.Niveles, esp.NivelesOmitidos, culture, L)));

                    if (esp.Materiales.Count > 0)
                        child.Blocks.Add(New("Specialty.Materials", "{LIST}", JoinWithCap(esp.Materiales, esp.MaterialesOmitidos, culture, L)));

                    // Technical data is shown as "key: value" bullets in the dictionary's
                    // enumeration order.
                    if (esp.DatosTecnicos.Count > 0)
                        child.Blocks.Add(new BulletList
                        {
                            Items = esp.DatosTecnicos.Select(kv => kv.Key + ": " + kv.Value).ToList()
                        });

                    if (esp.Cuadro.Count > 0)
                    {
                        child.Blocks.Add(Text("Specialty.TableTitle"));
                        child.Blocks.Add(BuildSummaryTable(esp.Cuadro, culture, L));
                    }
                }

                secEsp.SubSections.Add(child);
            }
            doc.Sections.Add(secEsp);

            // ---------------- 4. Cuadro maestro de metrados ----------------
            if (especialidadesConDatos.Count > 0)
            {
                var master = new ReportSection { Heading = L("Section.MasterList") };
                // This intro goes through Text, so its key is localized without token
                // substitution.
                master.Blocks.Add(Text(StringTable.GetString1559()));
                // Index 3 is the Quantity column, the fourth header, which is right-aligned.
                var maestro = new TableBlock
                {
                    Headers = { L("Col.Specialty"), L("Col.Description"), L("Col.Unit"), L("Col.Quantity") },
                    RightAlignedColumns = { 3 }
                };
                // Rows are grouped by discipline in ordenCompleto order, and each quantity uses
                // N2, e.g. 12.5 gives "12.50".
                foreach (var esp in especialidadesConDatos)
                    foreach (var r in esp.Cuadro)
                        maestro.Rows.Add(new List<string> { L("Discipline." + esp.Disciplina.ToString()), r.Descripcion, r.Unidad, r.Cantidad.ToString("N2", culture) });
                master.Blocks.Add(maestro);
                doc.Sections.Add(master);
            }

            // ---------------- 5. Profesionales responsables ----------------
            var secProf = new ReportSection { Heading = L("Section.Professionals") };
            // The table lists every professional, with blank fields shown as a dash, unlike
            // Firmantes, which skips blank names.
            if (p.Profesionales.Count == 0)
            {
                secProf.Blocks.Add(Text("Professionals.None"));
            }
            else
            {
                secProf.Blocks.Add(Text("Professionals.Intro"));
                var tabla = new TableBlock
                {
                    Headers = { L("Col.FullName"), L("Col.Specialty"), L("Col.License") }
                };
                foreach (var pr in p.Profesionales)
                    tabla.Rows.Add(new List<string>
                    {
                        OrDash(pr.NombreCompleto),
                        OrDash(pr.Especialidad),
                        OrDash(pr.Colegiatura)
                    });
                secProf.Blocks.Add(tabla);
            }
            doc.Sections.Add(secProf);

            // ---------------- 6. Conclusiones ----------------
            if (options.IncluirConclusiones)
            {
                doc.Sections.Add(new ReportSection
                {
                    Heading = L("Section.Conclusions"),
                    Blocks = { New("Conclusions.P1"), New("Conclusions.P2") }
                });
            }

            return doc;

            // Text localizes a key without any token replacement.
            TextParagraph Text(string key) => new TextParagraph(L(key), false);

            // New replaces the shared tokens first and then the extra pairs, read as
            // placeholder/value, e.g. New(key, "{N}", "5").
            TextParagraph New(string key, params string[] pairs)
            {
                var text = L(key);
                foreach (var kv in tokens)
                    text = text.Replace(kv.Key, kv.Value);
                // The loop needs both elements of a pair, so a trailing odd element is ignored.
                for (var n = 0; n + 1 < pairs.Length; n += 2)
                    text = text.Replace(pairs[n], pairs[n + 1]);
                return new TextParagraph(text, false);
            }
        }

        // -------------------------------------------------------------
        private static string JoinWithCap(IEnumerable<string> valores, int omitidos, CultureInfo culture, Func<string, string> L)
        {
            // E.g. values A and B with omitidos 3 give "A, B" followed by the Lbl.Plus text with
            // {N} set to "3"; zero or a negative count returns the plain join.
            var joined = string.Join(", ", valores);
            if (omitidos <= 0) return joined;
            return joined + " " + L("Lbl.Plus").Replace("{N}", omitidos.ToString("N0", culture));
        }

        private static TableBlock BuildSummaryTable(IEnumerable<MetradoRow> rows, CultureInfo culture, Func<string, string> L)
        {
            // Index 2 is the Quantity column, right-aligned; rows keep the input order and
            // quantities use N2 in the given culture.
            var tabla = new TableBlock
            {
                Headers = { L("Col.Description"), L("Col.Unit"), L("Col.Quantity") },
                RightAlignedColumns = { 2 }
            };
            foreach (var r in rows)
                tabla.Rows.Add(new List<string> { r.Descripcion, r.Unidad, r.Cantidad.ToString("N2", culture) });
            return tabla;
        }

        /// <summary>
        /// Null or whitespace becomes an em dash; any other value is trimmed.
        /// </summary>
        private static string OrDash(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

        /// <summary>Obtiene la cultura a partir del nombre; InvariantCulture si no es válido.</summary>
        private static CultureInfo CultureFromName(string name)
        {
            // An unknown culture name makes the CultureInfo constructor throw, and the catch-all
            // maps any such failure to InvariantCulture.
            try { return string.IsNullOrWhiteSpace(name) ? CultureInfo.InvariantCulture : new CultureInfo(name); }
            catch { return CultureInfo.InvariantCulture; }
        }
    }
}
