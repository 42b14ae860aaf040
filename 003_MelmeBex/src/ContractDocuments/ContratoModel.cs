/*
 * Assembles a renderer-independent contract from a resolved budget, then fills a ContractDocument
 * with a summary table, an unnumbered parties introduction and numbered clauses, in reading order.
 * Build threads one BuildState through every helper by reference, so the language, the culture,
 * the document and the clause counter are shared across all steps. Clausula both numbers a clause
 * and appends it to the document, so the order of its calls sets the clause numbers and their
 * order in the output. TaxIdFormatter labels owner, contractor and representative IDs, and
 * AmountWords spells the total in Spanish for the payment clause.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Quantities;
using App.Resources;
using Budgeting;
using MelmeBex.Models.Contratos;
using Excavation;

namespace ContractDocuments
{
    /// <summary>
    /// Convierte ContratoResolved (proyecto + computo + localizacion) en un ContractDocument
    /// agnostico al renderizador.
    /// </summary>
    public sealed class ContractBuilder
    {
        /// <summary>
        /// Per-build state that is always passed by ref, so the ClauseCounter increments made
        /// inside Clausula persist for later clauses and the struct is never copied between
        /// helpers.
        /// </summary>
        private struct BuildState
        {
            public string lang;
            public ContratoResolved Contract;
            public CultureInfo culture;
            public int ClauseCounter;
            public ContractDocument Document;
        }

        public ContractDocument Build(ContratoResolved r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            // The language falls back to "es" when the config has none. The culture comes from
            // Culture(), so dates and numbers use that culture's separators throughout.
            var b = new BuildState
            {
                Contract = r,
                lang = string.IsNullOrWhiteSpace(r.Config.LanguageCode) ? "es" : r.Config.LanguageCode,
                culture = Culture(r.CultureName)
            };
            var d = r.Datos;
            b.Document = new ContractDocument
            {
                Title = T("ContratoTitulo", ref b),
                Subtitle = T("ContratoSubtitulo", ref b),
                LanguageCode = b.lang,
                LogoPath = d.LogoPath,
                FooterText = T("ContratoPie", ref b),
                LblPage = T("ContratoPagina", ref b),
                LblOf = T("ContratoDe", ref b),
                HeaderText = T("ContratoTitulo", ref b) + " - " + d.NombreObra,
                FirmaContratistaLbl = T("ContratoFirmaContratista", ref b),
                FirmaPropietarioLbl = T("ContratoFirmaPropietario", ref b),
                FirmaDocLbl = T("ContratoFirmaDocumento", ref b),
                Propietario = d.Propietario,
                Contratista = d.Contratista,
                ResponsableTecnico = d.ResponsableTecnico,
                NombreObra = d.NombreObra
            };

            // An explicit budget reference is used as given. Otherwise a translated template is
            // filled with the model file name, or "-", and the extraction date.
            var refPre = string.IsNullOrWhiteSpace(d.ReferenciaPresupuesto)
                ? T("ContratoRefPresupuesto", ref b).Replace("{modelo}", Val(r.ArchivoModelo, "-"))
                                                    .Replace("{fecha}", r.FechaExtraccion.ToString("dd/MM/yyyy", b.culture))
                : d.ReferenciaPresupuesto;

            b.Document.Resumen.Add((T("ContratoResumenObra", ref b), Val(d.NombreObra, "-")));
            b.Document.Resumen.Add((T("ContratoResumenDireccion", ref b), Val(d.DireccionObra, "-")));
            b.Document.Resumen.Add((T("ContratoResumenPropietario", ref b), Val(d.Propietario.Nombre, "-")));
            b.Document.Resumen.Add((T("ContratoResumenContratista", ref b), Val(d.Contratista.Nombre, "-")));
            // The technical-responsible row is added only when a name exists, and the registration
            // number is appended after " - " only when it is present too.
            if (!string.IsNullOrWhiteSpace(d.ResponsableTecnico))
                b.Document.Resumen.Add((T("ContratoResumenResponsable", ref b),
                    d.ResponsableTecnico + (string.IsNullOrWhiteSpace(d.ColegiaturaResponsable)
                        ? "" : " - " + d.ColegiaturaResponsable)));
            b.Document.Resumen.Add((T("ContratoResumenTipo", ref b), T("ContratoTipoValor", ref b)));
            b.Document.Resumen.Add((T("ContratoResumenReferencia", ref b), refPre));
            b.Document.Resumen.Add((T("ContratoResumenMoneda", ref b), r.CountryName + " - " + r.CurrencyCode));
            b.Document.Resumen.Add((T("ContratoResumenFecha", ref b), d.Fecha.ToString("dd/MM/yyyy", b.culture)));

            // The "D" long-date pattern writes the date in the chosen culture's wording, unlike
            // the dd/MM/yyyy used in the summary.
            b.Document.FechaTexto = d.Fecha.ToString("D", b.culture);

            // Stays empty when there is no representative, so the {cont_representante} placeholder
            // in the intro disappears instead of leaving dangling text.
            var repCon = string.IsNullOrWhiteSpace(d.Contratista.Representante) ? ""
                : T("ContratoComparecencia", ref b)
                    .Replace("{nombre}", d.Contratista.Representante)
                    .Replace("{dni}", TaxIdFormatter.FormatTaxId(d.Contratista.DocumentoRepresentante, r.CountryCode, true));

            var intro = T("ContratoIntro", ref b)
                .Replace("{prop_nombre}", Val(d.Propietario.Nombre, "-"))
                .Replace("{prop_doc}", TaxIdFormatter.FormatTaxId(d.Propietario.Documento, r.CountryCode, false))
                .Replace("{prop_domicilio}", Val(d.Propietario.Domicilio, "-"))
                .Replace("{cont_nombre}", Val(d.Contratista.Nombre, "-"))
                .Replace("{cont_doc}", TaxIdFormatter.FormatTaxId(d.Contratista.Documento, r.CountryCode, false))
                .Replace("{cont_representante}", repCon)
                .Replace("{cont_domicilio}", Val(d.Contratista.Domicilio, "-"));

            // The introduction is added directly with an empty heading, bypassing Clausula, so it
            // carries no clause number.
            var art1 = new ReportSection { Heading = "" };
            art1.Blocks.Add(new TextParagraph(intro, false));
            b.Document.Clausulas.Add(art1);

            // The counter is reset just before the first Clausula call, so the object clause is
            // always number 1.
            b.ClauseCounter = 0;
            var art2 = Clausula("ContratoClausulaObjeto", ref b);
            art2.Blocks.Add(new TextParagraph(
                T("ContratoObjeto", ref b)
                   .Replace("{direccion}", Val(d.DireccionObra, "-"))
                   .Replace("{obra}", Val(d.NombreObra, "-")), false));

            var art3 = Clausula("ContratoClausulaActividades", ref b);
            // Level text appears only in per-level mode with at least one level selected.
            // Otherwise the {niveles} placeholder is replaced by an empty string.
            var niveles = r.Config.Modo == ContratoScopeMode.PorNivel && r.Config.NivelesSeleccionados.Count > 0
                ? T("ContratoNivelesCubiertos", ref b).Replace("{niveles}",
                      string.Join(", ", r.Config.NivelesSeleccionados))
                : "";
            art3.Blocks.Add(new TextParagraph(
                T("ContratoAlcance", ref b)
                    .Replace("{obra}", Val(d.NombreObra, "-"))
                    .Replace("{niveles}", niveles), false));

            var lista = new BulletList();
            // Lines sharing a Key are merged and their quantities summed, taking the description
            // and unit from the first line in the group. For example, 12.5 and 7.25 under one key
            // give "… - 19.75 m2", with the decimal separator taken from the culture.
            foreach (var g in r.Lineas.GroupBy(x => x.Key))
            {
                var rep = g.First();
                var cant = g.Sum(x => x.CantidadMetrica);
                lista.Items.Add(rep.Descripcion + " - " + cant.ToString("0.00", b.culture) + " " + rep.Unidad);
            }
            art3.Blocks.Add(lista);
            art3.Blocks.Add(new TextParagraph(T("ContratoPrecio", ref b).Replace("{pais}", r.CountryName), false));

            var art5 = Clausula("ContratoClausulaPago", ref b);
            // The amount in words is added only for Spanish, because AmountWords produces Spanish
            // text only.
            var enLe = b.lang == "es"
                ? " (" + AmountWords.ToWords(r.Total, r.CurrencyCode) + ")"
                : "";
            art5.Blocks.Add(new TextParagraph(
                T("ContratoPago", ref b)
                   .Replace("{total}", Money(r.Total, ref b))
                   .Replace("{letras}", enLe), false));

            bool mostrarColNivel = r.Config.Modo == ContratoScopeMode.PorNivel;
            var tabla = new TableBlock();
            tabla.Headers.Add(T("ContratoColItem", ref b));
            tabla.Headers.Add(T("ContratoColDescripcion", ref b));
            if (mostrarColNivel) tabla.Headers.Add(T("ContratoColNivel", ref b));
            tabla.Headers.Add(T("ContratoColUnidad", ref b));
            tabla.Headers.Add(T("ContratoColCantidad", ref b));
            tabla.Headers.Add(T("ContratoColPrecioUnitario", ref b));
            tabla.Headers.Add(T("ContratoColImporte", ref b));
            // Columns are Item, Description, optional Level, Unit, Quantity, Unit price and
            // Amount. Quantity therefore sits at index 3, or 4 with the Level column, and the
            // three numeric columns from there are right-aligned.
            int firstRight = mostrarColNivel ? 4 : 3;
            tabla.RightAlignedColumns.Add(firstRight);
            tabla.RightAlignedColumns.Add(firstRight + 1);
            tabla.RightAlignedColumns.Add(firstRight + 2);
            // Rows are numbered from 1 per individual line and are not grouped by Key as the scope
            // list is.
            int ix = 0;
            foreach (var l in r.Lineas)
            {
                ix++;
                var fila = new List<string> { ix.ToString("0"), l.Descripcion };
                if (mostrarColNivel) fila.Add(string.IsNullOrWhiteSpace(l.Nivel) ? T("ContratoSinNivel", ref b) : l.Nivel);
                fila.Add(l.Unidad);
                fila.Add(l.CantidadMetrica.ToString("0.00", b.culture));
                // Prices that were not entered manually get the translated estimate suffix.
                fila.Add(Money(l.PrecioUnitario, ref b) + (l.PrecioManual ? "" : T("ContratoEstimadoSufijo", ref b)));
                fila.Add(Money(l.Subtotal, ref b));
                tabla.Rows.Add(fila);
            }
            // The total row must match the header count, 6 cells or 7 with Level, so the total
            // lands in the last (Amount) column.
            var total = new List<string> { "", T("ContratoTotalFila", ref b) };
            if (mostrarColNivel) total.Add("");
            total.Add("");
            total.Add("");
            total.Add("");
            total.Add(Money(r.Total, ref b));
            tabla.Rows.Add(total);
            art5.Blocks.Add(tabla);
            art5.Blocks.Add(new TextParagraph(T("ContratoAnalisisNota", ref b), false));
            // Counts the lines with estimated prices. The notice appears only when at least one
            // exists and reports it against the total line count.
            var void_ = r.Lineas.Count(l => !l.PrecioManual);
            if (void_ > 0)
                art5.Blocks.Add(new TextParagraph(
                    T("ContratoAvisoVoid", ref b)
                      .Replace("{void}", void_.ToString("0", b.culture))
                      .Replace("{total}", r.Lineas.Count.ToString("0", b.culture)), false));

            var art7 = Clausula("ContratoClausulaAdelanto", ref b);
            art7.Blocks.Add(new TextParagraph(T("ContratoAdelanto", ref b), false));
            // The advance percentage is clamped to 0–100. The remainder is computed as total minus
            // the rounded advance, so both rows always add up to the total. For example, 1000.01
            // at 33.33% gives an advance of 333.30 and a remainder of 666.71.
            double pct = Math.Max(0.0, Math.Min(100.0, r.Config.AdelantoPct));
            double impAd = System.Math.Round(r.Total * pct / 100.0, 2);
            double impCo = System.Math.Round(r.Total - impAd, 2);
            var ta = new TableBlock();
            ta.Headers.AddRange(new[] { T("ContratoColConcepto", ref b), T("ContratoColPct", ref b), T("ContratoColImporte", ref b) });
            ta.RightAlignedColumns.Add(2);
            ta.Rows.Add(new List<string> { T("ContratoRowAdelanto", ref b).Replace("{pct}", pct.ToString("0.##", b.culture)), T("ContratoSuscripcion", ref b), Money(impAd, ref b) });
            ta.Rows.Add(new List<string> { T("ContratoRowCertificaciones", ref b).Replace("{pct}", (100.0 - pct).ToString("0.##", b.culture)), T("ContratoFinAdecuado", ref b), Money(impCo, ref b) });
            art7.Blocks.Add(ta);
            art7.Blocks.Add(new TextParagraph(T("ContratoCertificacion", ref b), false));

            var art8 = Clausula("ContratoClausulaPlazo", ref b);
            art8.Blocks.Add(new TextParagraph(T("ContratoPlazo", ref b).Replace("{semanas}", r.Config.PlazoSemanas.ToString()), false));

            var art9 = Clausula("ContratoClausulaResponsabilidades", ref b);
            art9.Blocks.Add(new BulletList
            {
                Items =
                {
                    T("ContratoResp1", ref b), T("ContratoResp2", ref b), T("ContratoResp3", ref b),
                    T("ContratoResp4", ref b), T("ContratoResp5", ref b), T("ContratoResp6", ref b)
                }
            });

            var art10 = Clausula("ContratoClausulaGarantias", ref b);
            art10.Blocks.Add(new BulletList
            {
                Items = { T("ContratoGar1", ref b), T("ContratoGar2", ref b), T("ContratoGar3", ref b), T("ContratoGar4", ref b), T("ContratoGar5", ref b) }
            });

            var art11 = Clausula("ContratoClausulaResolucion", ref b);
            art11.Blocks.Add(new TextParagraph(T("ContratoResolucion", ref b), false));

            // The optional clauses take numbers only when included, which shifts later clauses.
            // With both of these off, Modificaciones is clause 9, and with both on it is 11.
            if (r.Config.IncluirGarantia)
            {
                var artG = Clausula("ContratoClausulaGarantiaCustom", ref b);
                artG.Blocks.Add(new TextParagraph(T("ContratoGarantiaMetric", ref b), false));
            }

            if (r.Config.IncluirResolucion)
            {
                var artR = Clausula("ContratoClausulaResolucionSup", ref b);
                artR.Blocks.Add(new TextParagraph(T("ContratoResolucionSuper", ref b), false));
                artR.Blocks.Add(new BulletList
                {
                    Items = { T("ContratoRes1", ref b), T("ContratoRes2", ref b), T("ContratoRes3", ref b), T("ContratoRes4", ref b) }
                });
                artR.Blocks.Add(new TextParagraph(T("ContratoRecurso", ref b), false));
            }

            var art14 = Clausula("ContratoClausulaModificaciones", ref b);
            art14.Blocks.Add(new TextParagraph(T("ContratoModificaciones", ref b).Replace("{pais}", r.CountryName), false));

            if (r.Config.IncluirControversias)
            {
                var artC = Clausula("ContratoClausulaControversias", ref b);
                // The jurisdiction falls back to the country name when it is blank.
                artC.Blocks.Add(new TextParagraph(T("ContratoControversias", ref b).Replace("{juris}", Val(d.Jurisdiccion, r.CountryName)), false));
            }

            // The closing place uses the jurisdiction, then the site address, then the country
            // name, taking the first that is not blank.
            b.Document.FirmasCierre = T("ContratoFirmasCierre", ref b)
                .Replace("{juris}", Val(d.Jurisdiccion, Val(d.DireccionObra, r.CountryName)))
                .Replace("{fecha}", d.Fecha.ToString("dd/MM/yyyy", b.culture));

            return b.Document;
        }

        /// <summary>
        /// Returns the trimmed value, or the fallback when the value is null, empty or whitespace.
        /// </summary>
        private static string Val(string? v, string fb) => string.IsNullOrWhiteSpace(v) ? fb : v!.Trim();

        /// <summary>
        /// Every text comes from StringLookup by the build language. The ref parameter only avoids
        /// copying the state.
        /// </summary>
        private static string T(string key, ref BuildState b) => StringLookup.Translate(b.lang, key);

        /// <summary>
        /// Prefixes the currency symbol and always writes two decimals with no grouping, using the
        /// culture's decimal separator.
        /// </summary>
        private static string Money(double v, ref BuildState b) =>
            b.Contract.CurrencySymbol + " " + v.ToString("0.00", b.culture);

        /// <summary>
        /// A blank name defaults to es-PE. A name GetCultureInfo cannot resolve drops to the
        /// invariant culture instead of failing the build.
        /// </summary>
        private static CultureInfo Culture(string name)
        {
            try { return CultureInfo.GetCultureInfo(string.IsNullOrWhiteSpace(name) ? "es-PE" : name); }
            catch { return CultureInfo.InvariantCulture; }
        }

        /// <summary>
        /// Increments the shared counter, composes the heading from the table format with prefix,
        /// number and title, and appends the section before returning it, so callers only add
        /// blocks.
        /// </summary>
        private static ReportSection Clausula(string tKey, ref BuildState b)
        {
            b.ClauseCounter++;
            var c = new ReportSection { Heading = string.Format(StringTable.CachedText3526(), T("ContratoClausulaPrefijo", ref b), b.ClauseCounter, T(tKey, ref b)) };
            b.Document.Clausulas.Add(c);
            return c;
        }
    }

    public static class TaxIdFormatter
    {
        /// <summary>
        /// An empty ID gives "-". Any letter returns the text unchanged with no label. Otherwise
        /// only the digits are counted, ignoring separators, but the label is always prefixed to
        /// the original trimmed text.
        /// </summary>
        internal static string FormatTaxId(string? doc, string countryCode, bool dni)
        {
            string n = (doc ?? "").Trim();
            if (n.Length == 0) return "-";
            foreach (char ch in n) if (char.IsLetter(ch)) return n;
            string digits = new string(n.Where(char.IsDigit).ToArray());
            // For PE the digit count takes precedence over the dni flag. For example,
            // "20-12345678-9" has 11 digits and becomes "RUC 20-12345678-9", and 8 digits give
            // "DNI".
            if (string.Equals(countryCode, "PE", StringComparison.OrdinalIgnoreCase))
            {
                if (digits.Length == 11) return "RUC " + n;
                if (digits.Length == 8) return "DNI " + n;
            }
            // Outside those cases, a representative ID is labelled DNI and a party ID gets the
            // country's label from TitleBlockSettings.
            return (dni ? "DNI " : TitleBlockSettings.GetTaxIdLabel(countryCode) + " ") + n;
        }
    }

    /// <summary>
    /// Conversor de importes a palabras.
    /// </summary>
    public static class AmountWords
    {
        /// <summary>
        /// The index equals the value from 0 to 20, with 0 empty so round numbers add nothing.
        /// </summary>
        private static readonly string[] Unidades = { "", "uno", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve", "diez",
            "once", "doce", "trece", "catorce", "quince", "dieciseis", "diecisiete", "dieciocho", "diecinueve", "veinte" };
        private static readonly string[] Decenas = { "", "", "veinti", "treinta", "cuarenta", "cincuenta", "sesenta", "setenta", "ochenta", "noventa" };
        /// <summary>
        /// Indexed by the hundreds digit. Exactly 100 is handled separately as "cien".
        /// </summary>
        private static readonly string[] Centenas = { "", "ciento", "doscientos", "trescientos", "cuatrocientos", "quinientos", "seiscientos", "setecientos", "ochocientos", "novecientos" };

        /// <summary>
        /// Maps currency codes to the currency names used in the words. Lookup is ordinal and
        /// case-sensitive, which is why ToWords upper-cases the code first.
        /// </summary>
        private static readonly Dictionary<string, string> Monedas = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { StringTable.GetString437(), StringTable.CachedText3548() },
            { StringTable.CachedText3532(), StringTable.CachedText3549() },
            { StringTable.CachedText3533(), StringTable.CachedText3550() },
            { StringTable.CachedText3534(), StringTable.CachedText3551() },
            { StringTable.CachedText3535(), StringTable.CachedText3552() },
            { StringTable.CachedText3536(), StringTable.CachedText3553() },
            { StringTable.CachedText3537(), StringTable.GetCachedString3554() },
            { StringTable.CachedText3538(), StringTable.GetCachedString3555() },
            { StringTable.CachedText3539(), StringTable.GetCachedString3556() },
            { StringTable.CachedText3540(), StringTable.GetCachedString3557() },
            { StringTable.CachedText3541(), StringTable.GetCachedString3558() },
            { StringTable.CachedText3542(), StringTable.GetCachedString3559() },
            { StringTable.CachedText3543(), StringTable.GetCachedString3560() },
            { StringTable.CachedText3544(), StringTable.GetCachedString3561() },
            { StringTable.CachedText3545(), StringTable.GetCachedString3562() },
            { StringTable.CachedText3546(), StringTable.GetCachedString3563() },
            { StringTable.CachedText3547(), StringTable.GetCachedString3564() }
        };

        public static string ToWords(double importe, string currencyCode)
        {
            // The sign is dropped and only the absolute value is spelled. Cents are rounded with
            // Math.Round's default round-half-to-even.
            long ent = (long)Math.Floor(Math.Abs(importe));
            int cent = (int)Math.Round((Math.Abs(importe) - ent) * 100.0);
            // Cents that round up to 100 carry into the integer part. For example, 2.996 becomes 3
            // and 00/100.
            if (cent == 100) { ent++; cent = 0; }
            string? code = currencyCode?.ToUpperInvariant();
            // An unknown code is written as given, and a null code leaves the name empty, with the
            // trailing space removed by Trim.
            string moneda = code != null && Monedas.TryGetValue(code, out var nombre)
                ? nombre
                : (currencyCode ?? "");
            string txt = CardinalMillones(ent);
            // Traced for 1234.5: "mil doscientos treinta y cuatro 50/100" followed by the currency
            // name.
            return $"{txt} {cent:00}/100 {moneda}".Trim();
        }

        private static string CardinalMillones(long sinEnt)
        {
            if (sinEnt == 0) return "cero";
            if (sinEnt < 0) return "menos " + CardinalMillones(-sinEnt);
            var partes = new List<string>();
            // Millions are spelled recursively, so counts of millions above 999 also work. For
            // example, 2500000 gives "dos millones quinientos mil", and exactly one million gives
            // "un millon".
            if (sinEnt >= 1000000)
            {
                long mill = sinEnt / 1000000;
                partes.Add(mill == 1 ? "un millon" : Apocope(CardinalMillones(mill)) + " millones");
                sinEnt %= 1000000;
            }
            if (sinEnt >= 1000)
            {
                long mil = sinEnt / 1000;
                // One thousand is plain "mil" without a leading "uno".
                partes.Add(mil == 1 ? "mil" : Apocope(CardinalMillones(mil)) + " mil");
                sinEnt %= 1000;
            }
            // The cast selects the int overload, which spells the final 1–999 part.
            if (sinEnt > 0) partes.Add(CardinalMillones((int)sinEnt));
            return string.Join(" ", partes);
        }

        /// <summary>
        /// Shortens a trailing "uno" to "un" before "mil" or "millones".
        /// </summary>
        private static string Apocope(string s) =>
            s.EndsWith("uno", StringComparison.Ordinal) ? s.Substring(0, s.Length - 1) : s;

        private static string CardinalMillones(int n)
        {
            if (n == 100) return "cien";
            string texto = "";
            if (n >= 100)
            {
                texto = Centenas[n / 100];
                n %= 100;
                // A space is added only when tens or units follow the hundreds word.
                if (n > 0) texto += " ";
            }
            if (n <= 0) return texto;
            // Values up to 20 are a direct Unidades lookup.
            if (n <= 20) return texto + Unidades[n];
            int d = n / 10, u = n % 10;
            // The twenties are a single word, such as 23 giving "veintitres".
            if (d == 2) return texto + (u == 0 ? "veinte" : "veinti" + Unidades[u]);
            // From 30 upward, the units are joined with " y ", as in "treinta y uno". Round tens
            // have no suffix.
            return texto + Decenas[d] + (u > 0 ? " y " + Unidades[u] : "");
        }
    }
}
