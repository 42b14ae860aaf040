/*
 * Casts an incoming takeoff object with AsTakeoffSummary, turns it into one ordered list of export
 * rows through BuildExportRows, and writes that list either as a CSV file with a commented
 * metadata header or as a FIEBDC-3 text file. Both exporters share that row list, so a change to
 * row content or order reaches both formats. Each exporter reports through a result object rather
 * than throwing: exceptions are caught, logged and copied into its message and error list. The
 * worksheet builder works only from the element list it receives, and the static text helpers keep
 * no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;
using App.Resources;
using Addin.BrickPlacement;
using Excavation;

namespace App.Quantities
{
    public partial class ExportService : IExportacionService
    {
        /// <summary>
        /// Writes up to three sections: conduits, cables, then devices. An empty section is skipped
        /// with its heading, so the rows of later sections shift up. All lengths are summed before
        /// Localizer.ConvertLength is applied.
        /// </summary>
        private void AddSanitaryWorksheet(IXLWorkbook workbook, List<ElementoElectrico> items, ConfiguracionExportacionDto config)
        {
            var ws = workbook.Worksheets.Add("Costos Instalaciones Electricas");
            ws.Cell("A1").Value = "PRESUPUESTO DE ILUMINACIÓN Y FUERZA (INSTALACIÓN)";
            ws.Range("A1:I1").Merge().Style.Font.SetBold(true).Font.SetFontSize(14).Fill.SetBackgroundColor(XLColor.FromHtml("#9DC3E6")).Font.SetFontColor(XLColor.Black);

            // Row 2 is left blank under the merged title. Every section advances this one counter,
            // so each section must finish its writes before the next section starts.
            int currentRow = 3;

            // Conduits whose material is either placeholder text are left out of both the grouped
            // rows and the total below.
            var tuberias = items.Where(x => x.TipoElemento == "Conduit" && x.Material != "Sin Datos" && x.Material != "Por Definir").ToList();
            if (tuberias.Any())
            {
                ws.Cell(currentRow, 1).Value = "TUBERÍAS Y CONDUCTOS";
                ws.Range(currentRow, 1, currentRow, 6).Merge().Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.FromHtml("#C5D9F1"));
                currentRow++;

                string[] headers = { "N°", "Sistema", "Material", "Diámetro", $"Longitud Total ({Localizer.DimLabel})", "Circuito" };
                for (int i = 0; i < headers.Length; i++) ws.Cell(currentRow, i + 1).Value = headers[i];
                ws.Range(currentRow, 1, currentRow, headers.Length).Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.Yellow);
                currentRow++;

                int itemNum = 1;
                // Anonymous-type keys compare by value, so items with equal system, material and
                // diameter share one row. GroupBy keeps first-appearance order, so row numbers
                // follow the input order.
                var groupedTuberias = tuberias.GroupBy(t => new { t.Sistema, t.Material, t.DiametroTuberia });
                foreach (var grupo in groupedTuberias)
                {
                    ws.Cell(currentRow, 1).Value = itemNum++;
                    ws.Cell(currentRow, 2).Value = grupo.Key.Sistema;
                    ws.Cell(currentRow, 3).Value = grupo.Key.Material;
                    ws.Cell(currentRow, 4).Value = grupo.Key.DiametroTuberia;
                    ws.Cell(currentRow, 5).Value = Localizer.ConvertLength(grupo.Sum(t => t.Longitud));
                    ws.Cell(currentRow, 5).Style.NumberFormat.Format = StringTable.GetString2552();
                    // Only the first item's circuit is shown for the group. Circuits on the other
                    // items in the group are not written.
                    ws.Cell(currentRow, 6).Value = grupo.First().Circuito ?? "N/A";
                    currentRow++;
                }
                // Leaves one blank row before the total. The total sums every filtered conduit, so
                // it equals the sum of the group rows above.
                currentRow++;
                ws.Cell(currentRow, 4).Value = $"TOTAL TUBERÍAS ({Localizer.DimLabel}):";
                ws.Cell(currentRow, 4).Style.Font.SetBold(true);
                ws.Cell(currentRow, 5).Value = Localizer.ConvertLength(tuberias.Sum(x => x.Longitud));
                ws.Cell(currentRow, 5).Style.Font.SetBold(true).NumberFormat.Format = StringTable.GetString2552();
                // Skips one blank row after the total so the next section has a gap above it.
                currentRow += 2;
            }

            // The same placeholder exclusion is applied here, but to the gauge rather than to the
            // material.
            var cables = items.Where(x => x.TipoElemento == "Cable" && x.Calibre != "Sin Datos" && x.Calibre != "Por Definir").ToList();
            if (cables.Any())
            {
                ws.Cell(currentRow, 1).Value = "CABLES ELÉCTRICOS (Longitud)";
                ws.Range(currentRow, 1, currentRow, 6).Merge().Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.FromHtml("#C5D9F1"));
                currentRow++;

                string[] headers = { "N°", "Sistema", "Calibre", $"Longitud Total ({Localizer.DimLabel})", "Circuito", "-" };
                for (int i = 0; i < headers.Length; i++) ws.Cell(currentRow, i + 1).Value = headers[i];
                ws.Range(currentRow, 1, currentRow, headers.Length).Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.Yellow);
                currentRow++;
                int itemNum = 1;
                var groupedCables = cables.GroupBy(c => new { c.Sistema, c.Calibre });
                foreach (var grupo in groupedCables)
                {
                    ws.Cell(currentRow, 1).Value = itemNum++;
                    ws.Cell(currentRow, 2).Value = grupo.Key.Sistema;
                    ws.Cell(currentRow, 3).Value = grupo.Key.Calibre;
                    ws.Cell(currentRow, 4).Value = Localizer.ConvertLength(grupo.Sum(c => c.Longitud));
                    ws.Cell(currentRow, 4).Style.NumberFormat.Format = StringTable.GetString2552();
                    ws.Cell(currentRow, 5).Value = grupo.First().Circuito ?? "N/A";
                    currentRow++;
                }
                // Cables get no total row. The skip of 2 leaves one blank row before the devices
                // section.
                currentRow += 2;
            }

            // Three category spellings are accepted as devices. Any item in another category
            // appears in none of the three sections.
            var dispositivos = items.Where(x => x.TipoElemento == "Dispositivo" || x.TipoElemento == "Luminaria" || x.TipoElemento == "Equipo").ToList();
            if (dispositivos.Any())
            {
                ws.Cell(currentRow, 1).Value = "DISPOSITIVOS Y LUMINARIAS";
                ws.Range(currentRow, 1, currentRow, 6).Merge().Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.FromHtml("#C5D9F1"));
                currentRow++;

                string[] headers = { "N°", "Sistema", StringTable.LazyText8547(), "Potencia", "Cantidad", StringTable.GetCachedString3793() };
                for (int i = 0; i < headers.Length; i++) ws.Cell(currentRow, i + 1).Value = headers[i];
                ws.Range(currentRow, 1, currentRow, headers.Length).Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.Yellow);
                currentRow++;
                int itemNum = 1;
                // Level is part of the key, so the same device type on two levels produces two
                // rows.
                var groupedDispositivos = dispositivos.GroupBy(d => new { d.TipoElemento, d.Sistema, d.Potencia, d.Nivel });
                foreach (var grupo in groupedDispositivos)
                {
                    ws.Cell(currentRow, 1).Value = itemNum++;
                    ws.Cell(currentRow, 2).Value = grupo.Key.Sistema;
                    ws.Cell(currentRow, 3).Value = grupo.Key.TipoElemento;
                    ws.Cell(currentRow, 4).Value = grupo.Key.Potencia;
                    // Each value is truncated to an integer before summing. For example, values
                    // 1.9 and 2.9 give 1 + 2 = 3, not 4.
                    ws.Cell(currentRow, 5).Value = grupo.Sum(d => d.Cantidad);
                    // Items with no level are grouped together and shown with the fallback label.
                    ws.Cell(currentRow, 6).Value = grupo.Key.Nivel ?? "Todos";
                    currentRow++;
                }
            }
            // Runs after every section is written, so column widths fit the longest content in any
            // section.
            ws.Columns().AdjustToContents();
        }

        /// <summary>
        /// Returns null both for a null argument and for an object of another type. Callers treat
        /// both cases as "nothing to export".
        /// </summary>
        private static TakeoffReport AsTakeoffSummary(object datosMetrados)
            => datosMetrados as TakeoffReport;

        /// <summary>
        /// Rows come out in the order of the calls below. The FIEBDC exporter numbers its items by
        /// this position, so reordering or inserting calls changes every code after that point. A
        /// summary section that is null adds no rows.
        /// </summary>
        private List<ExportRow> BuildExportRows(TakeoffReport r)
        {
            // Assigning fields to an unassigned local compiles only for a struct. Passing it by
            // ref lets each helper work on this one instance instead of a copy.
            QuantityList items;
            // Layout is read by the code lookups below, so it must be set before any Add call.
            items.Layout = Localizer;
            items.lista = new List<ExportRow>();

            // Each concrete volume gets its own code, resolved from Layout by element kind.
            var sc = r.ResumenConcreto;
            if (sc != null)
            {
                AddVolumeItem(items.Layout.ConcreteCode(ElementKind.Columna), StringTable.GetStringSlot2942(), "Shotcrete aplicado en columnas de Smartplate", sc.VolumenColumnas, ref items);
                AddVolumeItem(items.Layout.ConcreteCode(ElementKind.Viga), StringTable.GetStringSlot2942(), "Shotcrete proyectado insitu en vigas", sc.VolumenVigas, ref items);
                AddVolumeItem(items.Layout.ConcreteCode(ElementKind.Losa), StringTable.GetStringSlot2942(), "Shotcrete proyectado insitu para losas", sc.VolumenLosas, ref items);
                AddVolumeItem(items.Layout.ConcreteCode(ElementKind.Placa), StringTable.GetStringSlot2942(), "Shotcrete proyectado insitu en placas", sc.VolumenPlacas, ref items);
                AddVolumeItem(items.Layout.ConcreteCode(ElementKind.Zapata), StringTable.GetStringSlot2942(), "Shotcrete proyectado insitu en zapatas", sc.VolumenZapatas, ref items);
            }

            var acero = r.ResumenAcero;
            // Steel adds a single row carrying the total weight.
            if (acero != null)
                AddMassItem(items.Layout.SteelCode(ElementKind.Columna), "ESTR-ACER-S01", "Acero de refuerzo en columnas", acero.PesoTotal, ref items);
            var enc = r.ResumenEncofrado;
            if (enc != null)
            {
                AddAreaItem(items.Layout.FormworkCode(ElementKind.Columna), StringTable.CachedText3346(), "Encofrado desencofrado en columnas", enc.AreaColumnas, ref items);
                AddAreaItem(items.Layout.FormworkCode(ElementKind.Viga), StringTable.CachedText3346(), "Encofrado desencofrado en vigas", enc.AreaVigas, ref items);
                AddAreaItem(items.Layout.FormworkCode(ElementKind.Losa), StringTable.CachedText3346(), "Encofrado desencofrado en la losa", enc.AreaLosas, ref items);
            }
            var alb = r.ResumenAlbanileria;
            if (alb != null)
                AddAreaItem(items.Layout.MappedCode(Discipline.Albanileria, ElementKind.Placa), "ARQ-ALBA-M01", "Albañilería en ladrillo de concreto", alb.AreaTotal, ref items);
            var aca = r.ResumenAcabados;
            if (aca != null)
            {
                // These rows use fixed codes. The codes of the rows further down come from the
                // string table.
                AddAreaItem("ARQ-REVE-S08", StringTable.DecodedString259(), "Ladrillo cerámico + mortero de asiento", aca.AreaTarrajeoInterior, ref items);
                AddAreaItem("ARQ-REVE-S09", StringTable.DecodedString259(), "Ladrillo cerámico + mortero de asiento (ext)", aca.AreaTarrajeoExterior, ref items);
                AddAreaItem("ARQ-REVE-S10", StringTable.DecodedString259(), "Falso cielo raso de yeso en placa", aca.AreaTarrajeoCieloRaso, ref items);
                AddVolumeItem("ARQ-REVE-S17", StringTable.DecodedString259(), "Granito cuarzo abrillantado + mortero de asiento", aca.VolumenMorteroTarrajeo, ref items);
                AddAreaItem("ARQ-PINT-S13", StringTable.DecodedString259(), StringTable.LazyText8578(), aca.AreaPinturaInterior, ref items);
                AddAreaItem("ARQ-PINT-S14", StringTable.DecodedString259(), StringTable.LazyText8580(), aca.AreaPinturaExterior, ref items);
                AddAreaItem(StringTable.LazyText8581(), StringTable.DecodedString259(), "Piso de cemento pulido similar PORCELANATO", aca.AreaPisoCeramico, ref items);
                AddAreaItem(StringTable.LazyText8583(), StringTable.DecodedString259(), "Piso integral postrado de cemento", aca.AreaPisoPorcelanato, ref items);
                AddAreaItem(StringTable.LazyText8585(), StringTable.DecodedString259(), "Piso laminado tecnopor", aca.AreaPisoLaminado, ref items);
                AddAreaItem(StringTable.LazyText8587(), StringTable.DecodedString259(), "Piso bruñado", aca.AreaPisoOtros, ref items);
            }
            var carp = r.ResumenCarpinteria;
            if (carp != null)
            {
                AddCountItem(StringTable.LazyText8589(), StringTable.LazyText8279(), "Puerta de madera tableros HDF", carp.TotalPuertas, ref items);
                AddAreaItem(StringTable.LazyText8590(), StringTable.LazyText8279(), "Superficie de carpinteria de madera", carp.AreaTotalPuertas, ref items);
                AddCountItem(StringTable.LazyText8592(), StringTable.LazyText8279(), "Ventana vidrio templado", carp.TotalVentanas, ref items);
                AddAreaItem(StringTable.LazyText8593(), StringTable.LazyText8279(), "Superficie de cerramiento con vidrio+aluminio", carp.AreaTotalVidrio, ref items);
            }
            var inst = r.ResumenInstalaciones;
            if (inst != null)
            {
                AddLengthItem(StringTable.LazyText8595(), StringTable.LazyText8596(), "Instalacion tuberia Lavamanos", inst.LongitudTotalTuberias, ref items);
                AddCountItem("ISAN-APAR-M01", StringTable.LazyText8596(), "Inodoro one piece blanco", inst.TotalAparatosSanitarios, ref items);
                AddLengthItem(StringTable.LazyText8599(), StringTable.LazyText8600(), "Instalacion Tuberia", inst.LongitudTotalConduits, ref items);
                AddLengthItem(StringTable.LazyText8602(), StringTable.LazyText8600(), "Conductor electrico TW derivaciones", inst.LongitudTotalCables, ref items);
                AddCountItem(StringTable.LazyText8603(), StringTable.LazyText8600(), "Pantalla 2x18w led", inst.TotalLuminarias, ref items);
                AddCountItem(StringTable.LazyText8604(), StringTable.LazyText8600(), "Luminaria de emergencia 120 lum", inst.TotalDispositivos, ref items);
            }

            return items.lista;
        }

        public ResultadoOperacionDto ExportarCsv(ConfiguracionExportacionDto config, object datosMetrados)
        {
            var res = new ResultadoOperacionDto { Exitoso = false };
            try
            {
                // Any failure to cast leaves r null and returns the unsuccessful result before any
                // file is touched.
                var r = AsTakeoffSummary(datosMetrados);
                if (r == null)
                {
                    res.Mensaje = "No hay metrado que exportar. Ejecute el metrado primero.";
                    return res;
                }

                var profile = RegionProfileContext.Current;
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                var lista = BuildExportRows(r);

                var sb = new StringBuilder();
                // The metadata lines start with '#', and a blank line separates them from the
                // column header row. A reader that skips '#' lines sees a plain five-column table.
                sb.AppendLine("# Proyecto=" + QuoteText(config.NombreProyecto));
                sb.AppendLine("# Cliente=" + QuoteText(config.Cliente));
                sb.AppendLine("# Area_funcional=" + QuoteText(profile.DisplayName));
                sb.AppendLine("# Moneda=" + QuoteText(profile.Currency.Code));
                sb.AppendLine("# Codigo_Sistema_Metrado=" + QuoteText(Localizer.CodeSystem));
                sb.AppendLine(string.Format("# Objetos_exportados_revit={0}", r.TotalElementos));
                sb.AppendLine(string.Format("# Entradas_extraidas_de_elementos={0}", r.Calidad.DesdeModelo));
                sb.AppendLine(string.Format("# Entradas_por_suposicion_de_ingeniero={0}", r.Calidad.Supuestos));
                // Invariant culture keeps '.' as the decimal mark, so the percentage cannot
                // introduce a comma into the file.
                sb.AppendLine("# Calidad_pct_real=" + r.Calidad.PorcentajeReal.ToString("0.0", inv));
                sb.AppendLine(string.Format("# Vinculos_leidos={0}", r.VinculosLeidos));
                sb.AppendLine(string.Format("# Descartados_por_opcion_de_diseno={0}", r.DescartadosPorOpcion));
                sb.AppendLine(string.Format("# Descartados_por_nota_demolicion={0}", r.DescartadosPorDemolicion));
                sb.AppendLine();
                sb.AppendLine("codigo,disciplina,partida,unidad,cantidad");
                foreach (var f in lista)
                    sb.AppendLine(string.Join(",", QuoteText(f.Codigo), QuoteText(f.Disciplina), QuoteText(f.Descripcion), QuoteText(f.Unidad), f.Cantidad.ToString("0.###", inv)));

                // The true argument makes the UTF-8 encoding emit a byte-order mark at the start
                // of the file.
                System.IO.File.WriteAllText(config.RutaArchivo, sb.ToString(), new UTF8Encoding(true));
                res.Exitoso = true;
                res.Mensaje = "La exportacion CSV se ha completado exitosamente.";
                res.RutaArchivo = config.RutaArchivo;
                // Counts grouped rows, not model elements.
                res.ElementosProcesados = lista.Count;
                AppLogger.LogInfo($"[ExportacionService] CSV: {config.RutaArchivo} ({lista.Count} agrupaciones).");
            }
            catch (Exception ex)
            {
                res.Mensaje = "Error exportando CSV: " + ex.Message;
                res.Errores.Add(ex.Message);
                AppLogger.LogException(ex, "[ExportacionService] ExportarCsv fallo");
            }
            return res;
        }
        /// <summary>
        /// A null input becomes "-". Three string-table substrings are replaced, and line breaks
        /// become spaces so a value cannot split a record across lines. The result is trimmed.
        /// </summary>
        private static string SanitizeText(string s)
        {
            var x = (s ?? "-")
                .Replace(StringTable.GetString547(), StringTable.DecodedString359())
                .Replace(StringTable.ResourceString2233(), StringTable.DecodedString359())
                .Replace(StringTable.GetString1361(), StringTable.DecodedString177())
                .Replace("\r", " ")
                .Replace("\n", " ");
            return x.Trim();
        }

        /// <summary>
        /// Placeholders in valor are expanded, and respaldo is returned only when the expanded text is empty
        /// or whitespace. valor must be non-null, because Replace is called on it directly.
        /// </summary>
        private static string ValueOrFallback(string respaldo, string valor)
        {
            var x = valor.Replace("{CODE_SYSTEM}", StringTable.GetCachedString941())
                     .Replace("{PUC}", StringTable.GetCachedString940());
            return string.IsNullOrWhiteSpace(x) ? respaldo : x;
        }

        public ResultadoOperacionDto ExportarFiebdc3(ConfiguracionExportacionDto config, object datosMetrados)
        {
            var res = new ResultadoOperacionDto { Exitoso = false };
            try
            {
                var r = AsTakeoffSummary(datosMetrados);
                if (r == null)
                {
                    res.Mensaje = "No hay metrado que exportar. Ejecute el metrado primero.";
                    return res;
                }

                // The same early return as the CSV path applies when there is no takeoff report.
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                var profile = RegionProfileContext.Current;
                var lista = BuildExportRows(r);

                // A fixed 12-digit year-to-minute stamp, reused in the header and in every item
                // record.
                var fecha = config.Fecha.ToString("yyyyMMddHHmm");
                var sb = new StringBuilder();
                // A blank company name falls back to a fixed default before sanitizing.
                sb.Append(StringTable.LazyText8626()).Append(SanitizeText(string.IsNullOrWhiteSpace(config.Empresa) ? "Constructora Ejemplo" : config.Empresa)).Append(StringTable.LazyText8627()).Append(fecha).Append(StringTable.LazyText8628()).Append(profile.Currency.Code).Append(StringTable.LazyText8629()).Append(StringTable.DecodedString171());
                sb.Append(StringTable.LazyText8630()).Append(StringTable.LazyText8631()).Append(StringTable.LazyText8632()).Append(SanitizeText(config.NombreProyecto)).Append(StringTable.LazyText8633()).Append(fecha).Append(StringTable.LazyText8633()).Append(StringTable.DecodedString171());
                // The decomposition record is collected separately while the loop runs and
                // appended only after every item, so it always follows all the item records in the
                // file.
                var tree = new StringBuilder(StringTable.LazyText8634()).Append(StringTable.LazyText8631()).Append(StringTable.GetString547());
                for (int i = 0; i < lista.Count; i++)
                {
                    var f = lista[i];
                    // The code is fixed digits plus a four-digit, one-based row index. Row 0 gives
                    // "0100010001" and row 11 gives "0100010012". From row 10000 onward, D4 widens
                    // to five digits.
                    var partida = string.Format("010001{0:D4}", i + 1);
                    // The unit column falls back to the row's magnitude when the expanded unit
                    // text is blank.
                    var unidad = ValueOrFallback(f.Magnitud, f.Unidad);
                    // Holds the row quantity formatted invariantly with up to three decimals. It
                    // is written both into the item record and into the decomposition entry.
                    var precio = f.Cantidad.ToString("0.###", inv);
                    sb.Append(StringTable.LazyText8630()).Append(partida).Append(StringTable.GetString547()).Append(unidad).Append(StringTable.GetString547()).Append(SanitizeText(f.Disciplina + " " + f.Descripcion)).Append(StringTable.LazyText8633()).Append(fecha).Append(StringTable.LazyText8632()).Append(StringTable.DecodedString171());
                    tree.Append(partida).Append(StringTable.LazyText8636()).Append(precio).Append(StringTable.ResourceString2233());
                    sb.Append(StringTable.LazyText8637()).Append(StringTable.LazyText8631()).Append(StringTable.ResourceString2233()).Append(partida).Append(StringTable.LazyText8638()).Append(precio).Append(StringTable.LazyText8632()).Append(StringTable.DecodedString171());
                }
                tree.Append(StringTable.GetString547()).Append(StringTable.DecodedString171());
                sb.Append(tree);

                // This file is written without a byte-order mark, unlike the CSV export.
                System.IO.File.WriteAllText(config.RutaArchivo, sb.ToString(), new UTF8Encoding(false));
                res.Exitoso = true;
                res.Mensaje = "La exportacion FIEBDC-3 se ha completado exitosamente.";
                res.RutaArchivo = config.RutaArchivo;
                res.ElementosProcesados = lista.Count;
                AppLogger.LogInfo($"[ExportacionService] FIEBDC-3: {config.RutaArchivo} ({lista.Count} partidas).");
            }
            catch (Exception ex)
            {
                res.Mensaje = "Error exportando FIEBDC-3: " + ex.Message;
                res.Errores.Add(ex.Message);
                AppLogger.LogException(ex, "[ExportacionService] ExportarFiebdc3 fallo");
            }
            return res;
        }

        /// <summary>
        /// Builds a 22-character identifier from an MD5 hash of the UTF-8 reference string. The
        /// same input always produces the same identifier.
        /// </summary>
        private static string ComputeShortId(string referencia)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            // Guid(byte[]) followed by ToByteArray gives back the 16 hash bytes. The reordering
            // below only reverses the first four bytes and swaps the next two pairs.
            var guid = new System.Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(referencia)));
            var b = guid.ToByteArray();
            var u = new byte[] { b[3], b[2], b[1], b[0], b[5], b[4], b[7], b[6], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15] };
            // BigInteger reads bytes little-endian, so the 16 bytes are reversed into it. The
            // extra seventeenth byte stays zero, which keeps the number positive for any hash.
            var be = new byte[17];
            for (int i = 0; i < 16; i++) be[i] = u[15 - i];
            var v = new System.Numerics.BigInteger(be);
            var chars = new char[22];
            // Takes 6 bits per character starting from the least significant end, filling from the
            // right so the most significant digit comes first. 22 × 6 = 132 bits cover all 128, so
            // the first character uses only the top two bits.
            for (int i = 21; i >= 0; i--)
            {
                chars[i] = StringTable.LazyText8643()[(int)(v & 63)];
                v >>= 6;
            }
            return new string(chars);
        }
    }
}
