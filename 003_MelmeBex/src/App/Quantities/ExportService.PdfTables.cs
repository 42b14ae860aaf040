/*
 * Renders the summary and detail blocks of a quantity takeoff into a MigraDoc section. Each method
 * reads the TakeoffReport, or the lists passed to it, and converts raw quantities through the
 * shared Localizer before formatting them. It then appends its paragraphs and tables straight onto
 * the given section, so the order in which the caller invokes these methods is the order they
 * appear on the page. BuildPartidas flattens the discipline summaries into a list, which
 * AddPartidaTable then draws. Most blocks return early when their source data is absent, and each
 * drawn block ends with an empty spacer paragraph.
 */
using App.Resources;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;
using Excavation;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Quantities
{
    public partial class ExportService : IExportacionService
    {
        // ------------------------------------------------------------
        // Panel de tarjetas KPI (volumen de concreto, peso de acero, área de encofrado y albañilería)
        // alimentado por los DTOs de resumen.
        // ------------------------------------------------------------
        private void AddSummaryCards(Section seccionRes, TakeoffReport data)
        {
            // The localizer is read once and reused, so every card converts its value and takes
            // its unit label from the same instance.
            var loc = Localizer;
            // Cards are collected before anything is drawn, because the column width depends on
            // how many cards survive the null checks below.
            var items = new List<(string Titulo, string Valor, string Unidad, Color Color)>();
            // A card is added only when its summary DTO exists. Cards keep the fixed order
            // concrete, steel, formwork, masonry, and absent disciplines leave no gap.
            if (data.ResumenConcreto != null)
                items.Add((StringTable.GetStringSlot2832(),
                          string.Format(StringTable.LazyText8448(), loc.ConvertVolume(data.ResumenConcreto.VolumenTotal)),
                          loc.VolumeLabel, new Color(0, 122, 255)));     // azul
            if (data.ResumenAcero != null)
                items.Add((StringTable.GetStringSlot2827(),
                          string.Format(StringTable.LazyText8449(), loc.ConvertMass(data.ResumenAcero.PesoTotal)),
                          loc.MassLabel, new Color(255, 149, 0)));        // naranja/cobre
            if (data.ResumenEncofrado != null)
                items.Add((StringTable.GetStringSlot3057(),
                          string.Format(StringTable.LazyText8448(), loc.ConvertArea(data.ResumenEncofrado.AreaTotal)),
                          loc.AreaLabel, new Color(175, 82, 222)));       // violeta
            if (data.ResumenAlbanileria != null)
                items.Add((StringTable.GetString1342(),
                          string.Format(StringTable.LazyText8448(), loc.ConvertArea(data.ResumenAlbanileria.AreaTotal)),
                          loc.AreaLabel, new Color(52, 199, 89)));        // verde

            // With no summaries at all the method adds nothing to the section, not even the
            // trailing spacer paragraph.
            if (items.Count == 0) return;

            var tbl = seccionRes.AddTable();
            // The table itself has no borders. Each cell's fill colour forms the card, and only
            // the right border drawn below separates neighbours.
            tbl.Borders.Width = 0; // KPI cards sin bordes de tabla; el color de relleno hace de tarjeta
            // Splits 16 units evenly across the cards. For example, four cards get 4.0 each and
            // three get about 5.33 each. The number is formatted invariantly, so the width string
            // never carries a locale decimal comma.
            for (int i = 0; i < items.Count; i++) tbl.AddColumn(System.FormattableString.Invariant(System.Runtime.CompilerServices.FormattableStringFactory.Create(StringTable.LazyText8450(), 16.0 / items.Count)));
            // All cards share a single row, so they sit side by side at the same height.
            var row = tbl.AddRow();
            row.Height = StringTable.GetStringSlot3161();
            for (int i = 0; i < items.Count; i++)
            {
                // Each cell takes its colour from the tuple at the same index, so the card order
                // matches the order the items were added above.
                var c = row.Cells[i];
                c.Shading.Color = items[i].Color;
                c.Format.Alignment = ParagraphAlignment.Center;
                c.VerticalAlignment = VerticalAlignment.Center;
                if (i < items.Count) c.Borders.Right.Color = Colors.White;
                // A 4-unit border is set on every card's right edge, which opens a visible gap
                // between coloured cells.
                c.Borders.Right.Width = 4;
                // The converted value and its unit label go in a large bold white line, and the
                // card title goes beneath in a smaller font.
                var p = c.AddParagraph(items[i].Valor + StringTable.DecodedString199() + items[i].Unidad);
                p.Format.Font.Size = 16;
                p.Format.Font.Bold = true;
                p.Format.Font.Color = Colors.White;
                p.Format.SpaceBefore = StringTable.LazyText8451();
                var pu = c.AddParagraph(items[i].Titulo);
                pu.Format.Font.Size = 9;
                pu.Format.Font.Color = Colors.White;
            }
            // The spacer is added only after the cards were drawn and separates them from whatever
            // block follows.
            seccionRes.AddParagraph().Format.SpaceAfter = StringTable.GetStringSlot3131(); // separador entre panel y tablas
        }

        // ------------------------------------------------------------
        // Barras horizontales dentro del PDF.
        // Cada barra se calcula como proporción valor/máximo y se dibuja con bloques de texto;
        // el valor exacto se muestra a la derecha.
        // ------------------------------------------------------------
        private void AddBarChart(Section seccionRes, string titulo, List<(string Etiqueta, double Valor)> serie, string unidad)
        {
            // Zero and negative values are dropped before scaling. If nothing positive remains,
            // neither the title nor the table is emitted.
            var series = serie.Where(s => s.Valor > 0).ToList(); if (series.Count == 0) return;
            // The largest remaining value sets the full bar length, so every bar is relative to it
            // rather than to a fixed scale.
            double max = series.Max(s => s.Valor); if (max <= 0) return;
            var etTitulo = seccionRes.AddParagraph(titulo);
            etTitulo.Format.Font.Bold = true; etTitulo.Format.Font.Size = 10; etTitulo.Format.SpaceBefore = StringTable.CachedText3205(); etTitulo.Format.SpaceAfter = StringTable.CachedText3205();
            var tbl = seccionRes.AddTable(); tbl.Borders.Width = 0;
            // The three columns hold the label, the bar, and the numeric value, in that order.
            tbl.AddColumn(StringTable.LazyText8452()); tbl.AddColumn(StringTable.GetStringSlot3118()); tbl.AddColumn(StringTable.CachedText3166());
            // Reuses the blue of the concrete KPI card so the charts match the panel.
            var colorBarras = new Color(0, 122, 255);                // mismo azul del panel de KPIs
            foreach (var (etiqueta, valor) in series)
            {
                var row = tbl.AddRow();
                row.Cells[0].AddParagraph(etiqueta).Format.Font.Size = 9;
                // Always lands in (0, 1] because only positive values remain and max is the
                // largest of them.
                double fraccion = valor / max;                       // proporción para escalar la barra
                // Scales to at most 30 block characters and never fewer than 1. For example, with
                // max 120, a value of 45 gives 0.375 × 30 = 11.25, which rounds to 11 blocks,
                // while a value of 1 gives 0.25, which rounds to 0 and is raised to 1 so it stays
                // visible.
                int blocks = Math.Max(1, (int)Math.Round(fraccion * 30));
                // PadRight fills a one-character string up to the block count, producing exactly
                // that many identical glyphs.
                var bar = row.Cells[1].AddParagraph("█".PadRight(blocks, '█'));
                bar.Format.Font.Color = colorBarras; bar.Format.Font.Size = 9;
                // The exact value is printed beside the bar because the rounded block count loses
                // precision.
                var pv = row.Cells[2].AddParagraph(string.Format(StringTable.GetStringSlot3144(), valor));
                pv.Format.Font.Size = 9; pv.Format.Alignment = ParagraphAlignment.Right;
            }
            // Closes the chart with a spacer so the next block does not touch the last bar.
            seccionRes.AddParagraph().Format.SpaceAfter = StringTable.GetStringSlot3145();
        }

        // ------------------------------------------------------------
        // Comparativo por nivel: volumen de concreto y peso de acero de cada nivel.
        // ------------------------------------------------------------
        private void AddLevelSummaryTable(Section seccionRes, TakeoffReport data)
        {
            var loc = Localizer;
            // Either dictionary may be null when its discipline summary is missing; the table
            // still draws if one of them exists.
            var volPorNivel = data.ResumenConcreto?.VolumenPorNivel;
            var pesoPorNivel = data.ResumenAcero?.PesoPorNivel;
            if (volPorNivel == null && pesoPorNivel == null) return;
            // Merges the level names from both dictionaries into one sorted set, so each level
            // gets one row even if it appears in only one source. Ordinal sorting puts "10" before
            // "2".
            var niveles = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            if (volPorNivel != null) foreach (var key in volPorNivel.Keys) niveles.Add(key);
            if (pesoPorNivel != null) foreach (var key in pesoPorNivel.Keys) niveles.Add(key);
            // Both dictionaries may exist yet be empty, in which case no title or table is drawn.
            if (niveles.Count == 0) return;
            var etc = seccionRes.AddParagraph(StringTable.LazyText8453()); etc.Format.Font.Bold = true; etc.Format.Font.Size = 10;
            etc.Format.SpaceBefore = StringTable.CachedText3205(); etc.Format.SpaceAfter = StringTable.CachedText3205();
            // The three columns are level, volume and mass, and the header row below is marked as
            // a heading row.
            var tbl = seccionRes.AddTable(); tbl.Borders.Width = 0.5;
            tbl.AddColumn(StringTable.GetStringSlot3125()); tbl.AddColumn(StringTable.LazyText8442()); tbl.AddColumn(StringTable.LazyText8442());
            var hdr = tbl.AddRow(); hdr.HeadingFormat = true; hdr.Shading.Color = Colors.DarkBlue;
            // Volume and mass headers embed the current unit labels so they match the converted
            // numbers in the rows.
            var h = new[] { StringTable.GetCachedString3793(), StringTable.LazyText8454() + loc.VolumeLabel + StringTable.DecodedString399(), StringTable.LazyText8455() + loc.MassLabel + StringTable.DecodedString399() };
            for (int i = 0; i < h.Length; i++)
            {
                hdr.Cells[i].AddParagraph(h[i]).Format.Font.Color = Colors.White;
                hdr.Cells[i].Format.Font.Bold = true;
            }
            // The counter shades every second data row (second, fourth, …) for readability.
            int alt = 0;
            foreach (var nivel in niveles)
            {
                var fila = tbl.AddRow();
                if (alt++ % 2 == 1) fila.Shading.Color = Colors.WhiteSmoke;
                fila.Cells[0].AddParagraph(nivel);
                // A level missing from one dictionary counts as 0 for that column, and the lookup
                // uses each dictionary's own key comparer.
                double vol = volPorNivel != null && volPorNivel.TryGetValue(nivel, out var v) ? v : 0;
                double pes = pesoPorNivel != null && pesoPorNivel.TryGetValue(nivel, out var p) ? p : 0;
                // Zero values print a fixed placeholder string instead of a formatted number.
                fila.Cells[1].AddParagraph(vol > 0 ? string.Format(StringTable.GetStringSlot3144(), loc.ConvertVolume(vol)) : StringTable.GetString564()).Format.Alignment = ParagraphAlignment.Right;
                fila.Cells[2].AddParagraph(pes > 0 ? string.Format(StringTable.GetStringSlot3144(), loc.ConvertMass(pes)) : StringTable.GetString564()).Format.Alignment = ParagraphAlignment.Right;
            }
            seccionRes.AddParagraph().Format.SpaceAfter = StringTable.GetStringSlot3145();
        }

        // ------------------------------------------------------------
        // Aplanado de resúmenes por disciplina a partidas
        // ------------------------------------------------------------
        private List<ResumenPartidaDto> BuildPartidas(TakeoffReport data)
        {
            // Items are appended in the fixed discipline order below, and that order becomes the
            // row order of the work-item table.
            var loc = Localizer;
            var partidas = new List<ResumenPartidaDto>();
            var rc = data.ResumenConcreto;
            // The element count comes from the matching detail list, and a null list counts as 0.
            if (rc != null) AddSummaryItem(loc.MappedDivision(Discipline.Concreto, ElementKind.Columna), StringTable.LazyText8456(), loc.VolumeLabel, loc.ConvertVolume(rc.VolumenTotal), data.Concreto?.Count ?? 0, StringTable.DecodedString195(), ref partidas);
            var ra = data.ResumenAcero;
            // The steel note carries the ratio converted to display units by scaling mass by
            // ConvertMass(1) and volume by ConvertVolume(1). For example, if those return 2 and 4,
            // a ratio of 100 is shown as 100 × 2 / 4 = 50. A non-positive ratio falls back to the
            // plain note string.
            if (ra != null) AddSummaryItem(loc.MappedDivision(Discipline.Acero, ElementKind.Columna), StringTable.LazyText8351(), loc.MassLabel, loc.ConvertMass(ra.PesoTotal), data.Acero?.Count ?? 0,
                ra.RatioKgM3 > 0 ? string.Format(StringTable.LazyText8457(), ra.RatioKgM3 * loc.ConvertMass(1) / loc.ConvertVolume(1), loc.MassLabel, loc.VolumeLabel) : StringTable.DecodedString195(), ref partidas);
            var re = data.ResumenEncofrado;
            if (re != null) AddSummaryItem(loc.MappedDivision(Discipline.Encofrado, ElementKind.Columna), StringTable.LazyText8458(), loc.AreaLabel, loc.ConvertArea(re.AreaTotal), data.Encofrado?.Count ?? 0, StringTable.DecodedString195(), ref partidas);
            var rs = data.ResumenAlbanileria;
            // The masonry note reports the total brick count only when it is positive.
            if (rs != null) AddSummaryItem(loc.MappedDivision(Discipline.Albanileria, ElementKind.Placa), StringTable.GetStringSlot2937(), loc.AreaLabel, loc.ConvertArea(rs.AreaTotal), data.Albanileria?.Count ?? 0,
                rs.CantidadLadrillosTotal > 0 ? string.Format(StringTable.LazyText8459(), rs.CantidadLadrillosTotal) : StringTable.DecodedString195(), ref partidas);
            var rf = data.ResumenAcabados;
            // Finishes expand into three items: plaster, paint and floors. Each one sums its
            // component areas in raw units before a single conversion.
            if (rf != null)
            {
                AddSummaryItem(loc.MappedCode(Discipline.Acabados, ElementKind.Losa), StringTable.GetString1299(), loc.AreaLabel, loc.ConvertArea(rf.AreaTarrajeoInterior + rf.AreaTarrajeoExterior + rf.AreaTarrajeoCieloRaso), data.Tarrajeo?.Count ?? 0, StringTable.DecodedString195(), ref partidas);
                AddSummaryItem(loc.MappedCode(Discipline.Acabados, ElementKind.Placa), StringTable.GetString1270(), loc.AreaLabel, loc.ConvertArea(rf.AreaPinturaInterior + rf.AreaPinturaExterior), data.Pintura?.Count ?? 0, StringTable.DecodedString195(), ref partidas);
                // All four floor finish areas are added together, so the item does not separate
                // ceramic, porcelain, laminate and other floors.
                AddSummaryItem(loc.MappedCode(Discipline.Acabados, ElementKind.Losa), StringTable.GetString1481(), loc.AreaLabel, loc.ConvertArea(rf.AreaPisoCeramico + rf.AreaPisoPorcelanato + rf.AreaPisoLaminado + rf.AreaPisoOtros), data.Pisos?.Count ?? 0, StringTable.DecodedString195(), ref partidas);
            }
            var rca = data.ResumenCarpinteria;
            // Carpentry counts are passed twice: once as a double quantity and once as the integer
            // count, with a shared count unit label.
            if (rca != null)
            {
                AddSummaryItem(loc.MappedCode(Discipline.Carpinteria, ElementKind.Desconocido), StringTable.GetString1484(), StringTable.GetCachedString1102(), (double)rca.TotalPuertas, rca.TotalPuertas, StringTable.DecodedString195(), ref partidas);
                AddSummaryItem(loc.MappedCode(Discipline.Carpinteria, ElementKind.Desconocido), StringTable.GetString1485(), StringTable.GetCachedString1102(), (double)rca.TotalVentanas, rca.TotalVentanas, StringTable.DecodedString195(), ref partidas);
                AddSummaryItem(loc.MappedCode(Discipline.Carpinteria, ElementKind.Desconocido), StringTable.LazyText8355(), StringTable.GetCachedString1102(), (double)rca.TotalMuebles, rca.TotalMuebles, StringTable.DecodedString195(), ref partidas);
            }
            var ri = data.ResumenInstalaciones;
            if (ri != null)
            {
                AddSummaryItem(loc.MappedCode(Discipline.Instalaciones, ElementKind.Desconocido), StringTable.GetString1492(), StringTable.GetCachedString1102(), (double)ri.TotalAparatosSanitarios, ri.TotalAparatosSanitarios, StringTable.DecodedString195(), ref partidas);
                // Luminaires and devices are merged into one item whose quantity and count are
                // both their sum.
                AddSummaryItem(loc.MappedCode(Discipline.Instalaciones, ElementKind.Desconocido), StringTable.LazyText8460(), StringTable.GetCachedString1102(), (double)(ri.TotalLuminarias + ri.TotalDispositivos), ri.TotalLuminarias + ri.TotalDispositivos, StringTable.DecodedString195(), ref partidas);
            }
            return partidas;
        }

        /// <summary>
        /// Draws the work items in the order given, with columns for code, description, unit,
        /// quantity and notes. The code header appends the localizer's code-system name.
        /// </summary>
        private void AddPartidaTable(Section seccionRes, List<ResumenPartidaDto> partidas)
        {
            // A null or empty list draws nothing, including the title.
            if (partidas == null || partidas.Count == 0) return;
            var loc = Localizer;
            var et = seccionRes.AddParagraph(StringTable.LazyText8461()); et.Style = StringTable.GetStringSlot3111();
            var tbl = seccionRes.AddTable(); tbl.Borders.Width = 0.5;
            tbl.AddColumn(StringTable.GetStringSlot3130()); tbl.AddColumn(StringTable.GetStringSlot3125()); tbl.AddColumn(StringTable.CachedText3170()); tbl.AddColumn(StringTable.LazyText8452()); tbl.AddColumn(StringTable.LazyText8462());
            // HeadingFormat makes MigraDoc repeat this row at the top of each page the table
            // spans.
            var hdr = tbl.AddRow(); hdr.HeadingFormat = true; hdr.Shading.Color = Colors.DarkBlue;
            var marcas = new[] { StringTable.LazyText8346() + loc.CodeSystem, StringTable.GetString2690(), StringTable.GetString2706(), StringTable.GetString2707(), StringTable.LazyText8347() };
            for (int i = 0; i < marcas.Length; i++)
            {
                hdr.Cells[i].AddParagraph(marcas[i]).Format.Font.Color = Colors.White;
                hdr.Cells[i].Format.Font.Bold = true;
            }
            int alt = 0;
            foreach (var r in partidas)
            {
                var fila = tbl.AddRow();
                if (alt++ % 2 == 1) fila.Shading.Color = Colors.WhiteSmoke;
                // Null text fields become empty strings so every cell still receives a paragraph.
                fila.Cells[0].AddParagraph(r.CodigoS10 ?? string.Empty);
                fila.Cells[1].AddParagraph(r.Partida ?? string.Empty);
                fila.Cells[2].AddParagraph(r.Unidad ?? string.Empty);
                // Only the quantity is right-aligned, and the notes are set at size 8 to fit the
                // narrow last column.
                fila.Cells[3].AddParagraph(string.Format(StringTable.GetStringSlot3144(), r.Metrado)).Format.Alignment = ParagraphAlignment.Right;
                fila.Cells[4].AddParagraph(r.Observaciones ?? string.Empty).Format.Font.Size = 8;
            }
            seccionRes.AddParagraph().Format.SpaceAfter = StringTable.GetStringSlot3145();
        }

        // ------------------------------------------------------------
        // Tablas de detalle por disciplina: agrupa los elementos y dibuja sus métricas
        // con una fila de totales.
        // ------------------------------------------------------------
        private void AddConcreteElementsTable(Section seccionRes, List<ElementoConcreto> concreto, ResumenConcretoDto resumen)
        {
            // Concrete detail: one row per element type plus a bold totals row. The list must not
            // be null, because GroupBy and Sum are called on it directly.
            var et = seccionRes.AddParagraph(StringTable.LazyText8359()); et.Style = StringTable.GetStringSlot3111();
            var t = seccionRes.AddTable(); t.Borders.Width = 0.5;
            t.AddColumn(StringTable.LazyText8462()); t.AddColumn(StringTable.GetStringSlot3129()); t.AddColumn(StringTable.GetStringSlot3129()); t.AddColumn(StringTable.GetStringSlot3129());
            var loc = Localizer;
            // The header repeats on each page and uses a blue fill to tie the table to the
            // concrete card.
            var h = t.AddRow(); h.HeadingFormat = true; h.Shading.Color = Colors.Blue;
            var cols = new[] { StringTable.LazyText8463(), StringTable.LazyText8365() + loc.VolumeLabel + StringTable.DecodedString399(), StringTable.LazyText8464() + loc.VolumeLabel + StringTable.DecodedString399(), StringTable.LazyText8465() };
            for (int i = 0; i < cols.Length; i++)
            {
                h.Cells[i].AddParagraph(cols[i]).Format.Font.Color = Colors.White;
                h.Cells[i].Format.Font.Bold = true;
            }
            int alt = 0;
            // Groups appear in order of each element type's first occurrence in the list, not
            // sorted.
            foreach (var g in concreto.GroupBy(c => c.TipoEstructura))
            {
                var r = t.AddRow();
                if (alt++ % 2 == 1) r.Shading.Color = Colors.WhiteSmoke;
                r.Cells[0].AddParagraph(g.Key);
                r.Cells[1].AddParagraph(string.Format(StringTable.LazyText8466(), loc.ConvertVolume(g.Sum(c => c.Volumen))));
                r.Cells[2].AddParagraph(string.Format(StringTable.LazyText8466(), loc.ConvertVolume(g.Sum(c => c.VolumenConDesperdicio))));
                // The last column is the group's average formwork contact area. It is formatted
                // raw, without localizer conversion, and Average is safe here because every group
                // has at least one element.
                r.Cells[3].AddParagraph(string.Format(StringTable.LazyText8467(), g.Average(c => c.AreaSuperficial)));
            }
            // The totals row sums the whole list, so it matches the group rows. It leaves the
            // average column empty because an average of averages would be misleading. An empty
            // list still yields a totals row of zeros.
            var r2 = t.AddRow(); r2.Shading.Color = Colors.LightGray;
            r2.Cells[0].AddParagraph(StringTable.GetString2566()).Format.Font.Bold = true;
            r2.Cells[1].AddParagraph(string.Format(StringTable.LazyText8466(), loc.ConvertVolume(concreto.Sum(c => c.Volumen)))).Format.Font.Bold = true;
            r2.Cells[2].AddParagraph(string.Format(StringTable.LazyText8466(), loc.ConvertVolume(concreto.Sum(c => c.VolumenConDesperdicio)))).Format.Font.Bold = true;
            seccionRes.AddParagraph().Format.SpaceAfter = StringTable.GetStringSlot3145();
        }

        /// <summary>
        /// Steel detail: length and mass per element type with a totals row, followed by optional
        /// notes drawn from the summary DTO, which may be null.
        /// </summary>
        private void AddSteelElementsTable(Section seccionRes, List<ElementoAcero> acero, ResumenAceroDto resumen)
        {
            var et = seccionRes.AddParagraph(StringTable.LazyText8373()); et.Style = StringTable.GetStringSlot3111();
            var t = seccionRes.AddTable(); t.Borders.Width = 0.5;
            t.AddColumn(StringTable.GetStringSlot3129()); t.AddColumn(StringTable.GetStringSlot3129()); t.AddColumn(StringTable.GetStringSlot3129());
            var loc = Localizer;
            var h = t.AddRow(); h.HeadingFormat = true; h.Shading.Color = Colors.Orange;
            var cols = new[] { StringTable.LazyText8376(), StringTable.LazyText8378() + loc.LengthLabel + StringTable.DecodedString399(), StringTable.LazyText8386() + loc.MassLabel + StringTable.DecodedString399() };
            for (int i = 0; i < cols.Length; i++)
            {
                h.Cells[i].AddParagraph(cols[i]).Format.Font.Color = Colors.White;
                h.Cells[i].Format.Font.Bold = true;
            }
            int alt = 0;
            // Groups keep the first-seen order of the element names, as in the concrete table.
            foreach (var g in acero.GroupBy(e => e.ElementoHost))
            {
                var r = t.AddRow();
                if (alt++ % 2 == 1) r.Shading.Color = Colors.WhiteSmoke;
                r.Cells[0].AddParagraph(g.Key);
                r.Cells[1].AddParagraph(string.Format(StringTable.GetStringSlot3144(), loc.ConvertLength(g.Sum(a => a.Longitud))));
                r.Cells[2].AddParagraph(string.Format(StringTable.GetStringSlot3144(), loc.ConvertMass(g.Sum(a => a.PesoTotal))));
            }
            // Totals are recomputed from the full list rather than taken from the summary DTO.
            var r2 = t.AddRow(); r2.Shading.Color = Colors.LightGray;
            r2.Cells[0].AddParagraph(StringTable.GetString2566()).Format.Font.Bold = true;
            r2.Cells[1].AddParagraph(string.Format(StringTable.GetStringSlot3144(), loc.ConvertLength(acero.Sum(a => a.Longitud)))).Format.Font.Bold = true;
            r2.Cells[2].AddParagraph(string.Format(StringTable.GetStringSlot3144(), loc.ConvertMass(acero.Sum(a => a.PesoTotal)))).Format.Font.Bold = true;
            // Barras comerciales y empalmes no modelados
            if (resumen != null && resumen.Barras.Count > 0 && resumen.LongitudComercialM > 0)
            {
                // The commercial-bar note is written only when the summary has bars and a positive
                // commercial length. Bar diameters are joined with a separator string into one
                // line.
                var detalleBarras = string.Join(StringTable.GetString442(), resumen.Barras.Select(b => Convert.ToString(b.Diametro)));
                // The note combines the converted commercial length and its unit label, the steel
                // standard, the waste percentage and the diameter list into one format string.
                var opt = seccionRes.AddParagraph(string.Format(StringTable.LazyText8468(), loc.ConvertLength(resumen.LongitudComercialM), loc.LengthLabel, resumen.NormaAcero, resumen.PorcentajeDesperdicio, detalleBarras));
                opt.Format.Font.Size = 8;
                // The unmodelled-splice weight is nested inside the commercial-bar block, so it is
                // never shown when that block is skipped.
                if (resumen.PesoEmpalmesNoModelados > 0)
                {
                    var emp = seccionRes.AddParagraph(string.Format(StringTable.LazyText8469(), loc.ConvertMass(resumen.PesoEmpalmesNoModelados), loc.MassLabel));
                    emp.Format.Font.Italic = true;
                }
            }
            // Ratio kg/m³
            if (resumen?.RatioKgM3 > 0)
            {
                // This runs independently of the bar note. A null summary makes the lifted
                // comparison false, and the ratio is converted with the same mass-over-volume
                // scaling used in BuildPartidas.
                var ratio = seccionRes.AddParagraph(string.Format(StringTable.LazyText8352(), resumen.RatioKgM3 * loc.ConvertMass(1) / loc.ConvertVolume(1), loc.MassLabel, loc.VolumeLabel));
                ratio.Format.Font.Italic = true;
            }
            // The trailing spacer follows the optional notes, so it always ends the steel block.
            seccionRes.AddParagraph().Format.SpaceAfter = StringTable.GetStringSlot3145();
        }
    }
}
