/*
 * Writes the quantity takeoff workbook's sheets into a ClosedXML workbook. There is a summary
 * sheet with a header block and per-trade rows, a concrete sheet, and a steel sheet that ends with
 * a commercial bar schedule. Each writer adds its own named worksheet to the workbook it is given,
 * so each should run once per workbook, because ClosedXML rejects duplicate sheet names. Units,
 * labels and codes come from Localizer and RegionProfileContext.Current at the moment of the call,
 * so values and their unit headers stay in step. Row positions are local counters that
 * WriteDetailRow advances by reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using MelmeBex.Models.Metrados;
using Regional = MelmeBex.Models.Metrados.Regional;
using App.Resources;
using Excavation;
using Addin.BrickPlacement;

namespace App.Quantities
{
    public partial class ExportService : IExportacionService
    {
        /// <summary>
        /// Builds the summary sheet: a merged title in row 1, label/value pairs, then a bordered
        /// table starting at row 8 with its header in row 9. The table gets data rows only when
        /// dataCalculo is a TakeoffReport, and each trade block is written only if its summary
        /// object is not null.
        /// </summary>
        private void WriteSummarySheet(IXLWorkbook wb, ConfiguracionExportacionDto c, object dataCalculo)
        {
            var ws = wb.Worksheets.Add(StringTable.GetString2752());
            // The culture is used only to format the date. The profile supplies the display name
            // and currency code.
            var culture = Regional.RegionProfileContext.Current.Culture;
            var profile = Regional.RegionProfileContext.Current;
            
            // A blank or whitespace company name falls back to a string table default, and a fixed
            // suffix is always appended.
            ws.Cell(StringTable.LazyText8289()).Value = (string.IsNullOrWhiteSpace(c.Empresa) ? StringTable.DecodedString164() : c.Empresa) + StringTable.LazyText8321();
            ws.Range(StringTable.LazyText8291()).Merge().Style.Font.SetBold(true).Font.SetFontSize(16).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8322())).Font.SetFontColor(XLColor.White).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center).Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            // Row 1 is made taller so the merged 16-point title is not clipped.
            ws.Row(1).Height = 26.0;

            // Logo
            if (!string.IsNullOrWhiteSpace(c.LogoPath) && File.Exists(c.LogoPath))
            {
                // Any failure while loading or placing the picture is logged as a warning, and the
                // rest of the sheet is still written. The image is scaled to half size.
                try
                {
                    ws.AddPicture(c.LogoPath).MoveTo(ws.Cell(StringTable.LazyText8323())).Scale(0.5, false);
                }
                catch (Exception ex)
                {
                    AppLogger.LogWarning(StringTable.LazyText8324() + ex.Message);
                }
            }

            WriteCellPair(StringTable.LazyText8325(), StringTable.GetString2682(), StringTable.LazyText8326(), c.NombreProyecto, ws);
            WriteCellPair(StringTable.LazyText8327(), StringTable.GetString2685(), StringTable.LazyText8328(), c.CodigoProyecto, ws);
            WriteCellPair(StringTable.LazyText8329(), StringTable.GetString2683(), StringTable.LazyText8330(), c.Cliente, ws);
            WriteCellPair(StringTable.LazyText8331(), StringTable.GetString2684(), StringTable.LazyText8332(), c.Ubicacion, ws);
            WriteCellPair(StringTable.LazyText8333(), StringTable.LazyText8334(), StringTable.LazyText8335(), c.ElaboradoPor, ws);
            // The date is formatted with the profile culture from above, so its separators and
            // month text follow the active region.
            WriteCellPair(StringTable.LazyText8336(), StringTable.GetString2686(), StringTable.LazyText8337(), c.Fecha.ToString(StringTable.GetString1362(), culture), ws);
            WriteCellPair(StringTable.LazyText8338(), StringTable.LazyText8339(), StringTable.LazyText8340(), c.Revision, ws);
            // The region's display name is joined to its currency code in a single value.
            WriteCellPair(StringTable.LazyText8341(), StringTable.LazyText8342(), StringTable.LazyText8343(), profile.DisplayName + StringTable.GetString442() + profile.Currency.Code, ws);

            // The table's first row is hardcoded here and again in the border ranges at the end.
            // Both must change together.
            int row = 8;
            ws.Cell(row, 1).Value = StringTable.LazyText8344();
            ws.Range(row, 1, row, 6).Merge().Style.Font.SetBold(true).Font.SetFontSize(14).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8345()));
            
            row++;
            ws.Cell(row, 1).Value = StringTable.GetString2736();
            // The column 2 header carries the name of the profile's code system, because that
            // column holds the profile's codes.
            ws.Cell(row, 2).Value = StringTable.LazyText8346() + Localizer.CodeSystem;
            ws.Cell(row, 3).Value = StringTable.GetString2690();
            ws.Cell(row, 4).Value = StringTable.GetString2706();
            ws.Cell(row, 5).Value = StringTable.GetString2707();
            ws.Cell(row, 6).Value = StringTable.LazyText8347();
            ws.Range(row, 1, row, 6).Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8305())).Border.SetOutsideBorder(XLBorderStyleValues.Thin);
            row++;

            // The `as` cast gives null for a null or different type. The table then has only its
            // header, and the final borders span rows 8 to 9.
            var dataResumen = dataCalculo as TakeoffReport;
            if (dataResumen != null)
            {
                // All quantities are converted to the active profile's units.
                var profileUnits = Localizer;

                // Concreto
                if (dataResumen.ResumenConcreto != null)
                {
                    // Each trade starts with a heading row. It passes the same string table entry
                    // as unit, quantity and note, and WriteDetailRow styles it as a heading only
                    // when that unit is null or empty.
                    WriteDetailRow(ws, ref row, profileUnits.MappedDivision(Regional.Discipline.Concreto, Regional.ElementKind.Columna), StringTable.GetString1407(), StringTable.DecodedString195(), StringTable.DecodedString195(), StringTable.DecodedString195());
                    // Each volume is converted first and then turned into text with a shared
                    // format string. WriteDetailRow parses that text back into a number for the
                    // cell.
                    WriteDetailRow(ws, ref row, profileUnits.ConcreteCode(Regional.ElementKind.Columna), StringTable.GetCachedString837(), profileUnits.VolumeLabel, profileUnits.ConvertVolume(dataResumen.ResumenConcreto.VolumenColumnas).ToString(StringTable.GetString430()), StringTable.DecodedString195());
                    WriteDetailRow(ws, ref row, profileUnits.ConcreteCode(Regional.ElementKind.Viga), StringTable.GetCachedString838(), profileUnits.VolumeLabel, profileUnits.ConvertVolume(dataResumen.ResumenConcreto.VolumenVigas).ToString(StringTable.GetString430()), StringTable.DecodedString195());
                    WriteDetailRow(ws, ref row, profileUnits.ConcreteCode(Regional.ElementKind.Losa), StringTable.GetCachedString840(), profileUnits.VolumeLabel, profileUnits.ConvertVolume(dataResumen.ResumenConcreto.VolumenLosas).ToString(StringTable.GetString430()), StringTable.DecodedString195());
                    WriteDetailRow(ws, ref row, profileUnits.ConcreteCode(Regional.ElementKind.Placa), StringTable.LazyText8348(), profileUnits.VolumeLabel, profileUnits.ConvertVolume(dataResumen.ResumenConcreto.VolumenPlacas).ToString(StringTable.GetString430()), StringTable.DecodedString195());
                    WriteDetailRow(ws, ref row, profileUnits.ConcreteCode(Regional.ElementKind.Zapata), StringTable.LazyText8349(), profileUnits.VolumeLabel, profileUnits.ConvertVolume(dataResumen.ResumenConcreto.VolumenZapatas).ToString(StringTable.GetString430()), StringTable.DecodedString195());
                }

                // Acero
                if (dataResumen.ResumenAcero != null)
                {
                    // The note lists each distinct non-blank bar diameter once, joined by a
                    // separator. A null or empty steel list yields an empty string, and the line
                    // below then uses a fixed fallback note.
                    string aceroObs = (dataResumen.Acero != null && dataResumen.Acero.Any()) 
                        ? string.Join(StringTable.PooledString5806(), dataResumen.Acero.Select(e => e.Diametro).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct())
                        : string.Empty;
                    
                    string finalObs = string.IsNullOrWhiteSpace(aceroObs) ? StringTable.LazyText8351() : StringTable.LazyText8350() + aceroObs;

                    WriteDetailRow(ws, ref row, profileUnits.MappedDivision(Regional.Discipline.Acero, Regional.ElementKind.Columna), StringTable.GetString1409(), StringTable.DecodedString195(), StringTable.DecodedString195(), StringTable.DecodedString195());
                    // The ratio is stored per kilogram and cubic metre. It is rescaled by the mass
                    // factor over the volume factor, which holds when both conversions are linear.
                    // With factors 2.2046 and 35.3147, 100 becomes 100 × 2.2046 / 35.3147 ≈ 6.24
                    // per profile unit.
                    WriteDetailRow(ws, ref row, profileUnits.SteelCode(Regional.ElementKind.Columna), finalObs, profileUnits.MassLabel, profileUnits.ConvertMass(dataResumen.ResumenAcero.PesoTotal).ToString(StringTable.GetString430()), string.Format(StringTable.LazyText8352(), dataResumen.ResumenAcero.RatioKgM3 * profileUnits.ConvertMass(1) / profileUnits.ConvertVolume(1), profileUnits.MassLabel, profileUnits.VolumeLabel));
                }

                // Encofrado
                if (dataResumen.ResumenEncofrado != null)
                {
                    WriteDetailRow(ws, ref row, profileUnits.MappedDivision(Regional.Discipline.Encofrado, Regional.ElementKind.Columna), StringTable.GetString1411(), StringTable.DecodedString195(), StringTable.DecodedString195(), StringTable.DecodedString195());
                    WriteDetailRow(ws, ref row, profileUnits.FormworkCode(Regional.ElementKind.Columna), StringTable.GetCachedString837(), profileUnits.AreaLabel, profileUnits.ConvertArea(dataResumen.ResumenEncofrado.AreaColumnas).ToString(StringTable.GetString430()), StringTable.DecodedString195());
                    WriteDetailRow(ws, ref row, profileUnits.FormworkCode(Regional.ElementKind.Viga), StringTable.GetCachedString838(), profileUnits.AreaLabel, profileUnits.ConvertArea(dataResumen.ResumenEncofrado.AreaVigas).ToString(StringTable.GetString430()), StringTable.DecodedString195());
                    WriteDetailRow(ws, ref row, profileUnits.FormworkCode(Regional.ElementKind.Losa), StringTable.GetCachedString840(), profileUnits.AreaLabel, profileUnits.ConvertArea(dataResumen.ResumenEncofrado.AreaLosas).ToString(StringTable.GetString430()), StringTable.DecodedString195());
                }

                // Albañilería
                if (dataResumen.ResumenAlbanileria != null)
                {
                    // Masonry is mapped through the Placa element kind for both heading and code.
                    // The brick count is formatted into the note column.
                    WriteDetailRow(ws, ref row, profileUnits.MappedDivision(Regional.Discipline.Albanileria, Regional.ElementKind.Placa), StringTable.GetString1342(), StringTable.DecodedString195(), StringTable.DecodedString195(), StringTable.DecodedString195());
                    WriteDetailRow(ws, ref row, profileUnits.MappedCode(Regional.Discipline.Albanileria, Regional.ElementKind.Placa), StringTable.GetCachedString839(), profileUnits.AreaLabel, profileUnits.ConvertArea(dataResumen.ResumenAlbanileria.AreaTotal).ToString(StringTable.GetString430()), string.Format(StringTable.LazyText8353(), dataResumen.ResumenAlbanileria.CantidadLadrillosTotal));
                }

                // Acabados
                if (dataResumen.ResumenAcabados != null)
                {
                    WriteDetailRow(ws, ref row, profileUnits.MappedCode(Regional.Discipline.Acabados, Regional.ElementKind.Losa), StringTable.LazyText8354(), StringTable.DecodedString195(), StringTable.DecodedString195(), StringTable.DecodedString195());
                    // Interior, exterior and ceiling plaster areas are summed before a single
                    // conversion. For example, 40 + 60 + 20 gives 120 of area in the base unit
                    // before conversion.
                    WriteDetailRow(ws, ref row, profileUnits.MappedCode(Regional.Discipline.Acabados, Regional.ElementKind.Losa), StringTable.GetString1299(), profileUnits.AreaLabel, profileUnits.ConvertArea(dataResumen.ResumenAcabados.AreaTarrajeoInterior + dataResumen.ResumenAcabados.AreaTarrajeoExterior + dataResumen.ResumenAcabados.AreaTarrajeoCieloRaso).ToString(StringTable.GetString430()), StringTable.DecodedString195());
                    WriteDetailRow(ws, ref row, profileUnits.MappedCode(Regional.Discipline.Acabados, Regional.ElementKind.Placa), StringTable.GetString1270(), profileUnits.AreaLabel, profileUnits.ConvertArea(dataResumen.ResumenAcabados.AreaPinturaInterior + dataResumen.ResumenAcabados.AreaPinturaExterior).ToString(StringTable.GetString430()), StringTable.DecodedString195());
                    // All four floor finish areas are summed into one row.
                    WriteDetailRow(ws, ref row, profileUnits.MappedCode(Regional.Discipline.Acabados, Regional.ElementKind.Losa), StringTable.GetString1481(), profileUnits.AreaLabel, profileUnits.ConvertArea(dataResumen.ResumenAcabados.AreaPisoCeramico + dataResumen.ResumenAcabados.AreaPisoPorcelanato + dataResumen.ResumenAcabados.AreaPisoLaminado + dataResumen.ResumenAcabados.AreaPisoOtros).ToString(StringTable.GetString430()), StringTable.DecodedString195());
                }

                // Carpintería
                if (dataResumen.ResumenCarpinteria != null)
                {
                    WriteDetailRow(ws, ref row, profileUnits.MappedCode(Regional.Discipline.Carpinteria, Regional.ElementKind.Desconocido), StringTable.GetString1349(), StringTable.DecodedString195(), StringTable.DecodedString195(), StringTable.DecodedString195());
                    // Counts are whole numbers written with plain ToString, with no format string.
                    // The unit comes from a shared string table entry.
                    WriteDetailRow(ws, ref row, profileUnits.MappedCode(Regional.Discipline.Carpinteria, Regional.ElementKind.Desconocido), StringTable.GetString1484(), StringTable.GetCachedString1102(), dataResumen.ResumenCarpinteria.TotalPuertas.ToString(), StringTable.DecodedString195());
                    WriteDetailRow(ws, ref row, profileUnits.MappedCode(Regional.Discipline.Carpinteria, Regional.ElementKind.Desconocido), StringTable.GetString1485(), StringTable.GetCachedString1102(), dataResumen.ResumenCarpinteria.TotalVentanas.ToString(), StringTable.DecodedString195());
                    WriteDetailRow(ws, ref row, profileUnits.MappedCode(Regional.Discipline.Carpinteria, Regional.ElementKind.Desconocido), StringTable.LazyText8355(), StringTable.GetCachedString1102(), dataResumen.ResumenCarpinteria.TotalMuebles.ToString(), StringTable.DecodedString195());
                }

                // Instalaciones
                if (dataResumen.ResumenInstalaciones != null)
                {
                    WriteDetailRow(ws, ref row, profileUnits.MappedCode(Regional.Discipline.Instalaciones, Regional.ElementKind.Desconocido), StringTable.LazyText8356(), StringTable.DecodedString195(), StringTable.DecodedString195(), StringTable.DecodedString195());
                    WriteDetailRow(ws, ref row, profileUnits.MappedCode(Regional.Discipline.Instalaciones, Regional.ElementKind.Desconocido), StringTable.GetString1492(), StringTable.GetCachedString1102(), dataResumen.ResumenInstalaciones.TotalAparatosSanitarios.ToString(), StringTable.DecodedString195());
                    // Luminaires and devices are added together and reported as a single count.
                    WriteDetailRow(ws, ref row, profileUnits.MappedCode(Regional.Discipline.Instalaciones, Regional.ElementKind.Desconocido), StringTable.LazyText8357(), StringTable.GetCachedString1102(), (dataResumen.ResumenInstalaciones.TotalLuminarias + dataResumen.ResumenInstalaciones.TotalDispositivos).ToString(), StringTable.DecodedString195());
                }
            }

            // Column widths are fixed here, whereas the detail sheets size their columns to
            // content.
            ws.Column(1).Width = 12;
            ws.Column(2).Width = 12;
            ws.Column(3).Width = 30;
            ws.Column(4).Width = 8;
            ws.Column(5).Width = 15;
            ws.Column(6).Width = 25;
            // The border range ends at row - 1 because row always points at the next free row
            // after the last one written.
            ws.Range(8, 1, row - 1, 6).Style.Border.SetOutsideBorder(XLBorderStyleValues.Medium);
            ws.Range(8, 1, row - 1, 6).Style.Border.SetInsideBorder(XLBorderStyleValues.Thin);
        }

        /// <summary>
        /// Writes one six-column row and increments row through the reference, so consecutive calls
        /// stack rows without gaps. The code is written to both column 1 and column 2.
        /// </summary>
        private void WriteDetailRow(IXLWorksheet ws, ref int row, string code, string desc, string unit, string qty, string obs)
        {
            ws.Cell(row, 1).Value = code;
            ws.Cell(row, 2).Value = code;
            ws.Cell(row, 3).Value = desc;
            ws.Cell(row, 4).Value = unit;
            // A parsable quantity is stored as a number so the sheet can compute with it. Anything
            // else, such as text that does not parse, is stored as text. Both the parse here and
            // the ToString at the call sites use the current culture.
            if (double.TryParse(qty, out double q)) ws.Cell(row, 5).Value = q; else ws.Cell(row, 5).Value = qty;
            ws.Cell(row, 6).Value = obs;
            
            // A null or empty unit marks the row as a heading. The row then gets bold text and a
            // fill across all six columns.
            if (string.IsNullOrEmpty(unit))
            {
                ws.Range(row, 1, row, 6).Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8358()));
            }
            row++;
        }

        /// <summary>
        /// Writes one row per concrete element below a title and a header row 3, starting at row 4.
        /// A total row follows, holding formulas for the two volume columns.
        /// </summary>
        private void ExportarConcreto(IXLWorkbook wb, IEnumerable<ElementoConcreto> data, ConfiguracionExportacionDto c)
        {
            var ws = wb.Worksheets.Add(StringTable.GetStringSlot2832());
            ws.Cell(StringTable.LazyText8289()).Value = StringTable.LazyText8359();
            ws.Range(StringTable.LazyText8360()).Merge().Style.Font.SetBold(true).Font.SetFontSize(14).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8361())).Font.SetFontColor(XLColor.White);
            
            int row = 3;

            // There are twelve headers, one for each column written per element. The two volume
            // headers embed the profile's volume label.
            string[] headers = { StringTable.GetCachedString965(), StringTable.GetStringSlot2971(), StringTable.LazyText8314(), StringTable.LazyText8362(), StringTable.LazyText8363(), StringTable.LazyText8364(), StringTable.LazyText8365() + Localizer.VolumeLabel + StringTable.DecodedString399(), StringTable.LazyText8366() + Localizer.VolumeLabel + StringTable.DecodedString399(), StringTable.GetCachedString3793(), StringTable.LazyText8367() + Localizer.CodeSystem, StringTable.GetStringSlot2967(), StringTable.LazyText8368() };
            for (int i = 0; i < headers.Length; i++) { ws.Cell(row, i + 1).Value = headers[i]; }
            ws.Range(row, 1, row, headers.Length).Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8305())).Border.SetOutsideBorder(XLBorderStyleValues.Thin);
            row++;

            foreach (var e in data)
            {
                ws.Cell(row, 1).Value = e.ElementId;
                ws.Cell(row, 2).Value = e.TipoEstructura;
                ws.Cell(row, 3).Value = e.Nombre;
                ws.Cell(row, 4).Value = e.TipoFamilia;
                ws.Cell(row, 5).Value = e.ResistenciaConcreto;
                ws.Cell(row, 6).Value = e.FuenteResistencia;
                // Both the net volume and the volume with waste are converted at write time, so
                // the sheet holds profile units only.
                ws.Cell(row, 7).Value = Localizer.ConvertVolume(e.Volumen);
                ws.Cell(row, 8).Value = Localizer.ConvertVolume(e.VolumenConDesperdicio);
                ws.Cell(row, 9).Value = e.Nivel;
                ws.Cell(row, 10).Value = e.PartidaS10;
                ws.Cell(row, 11).Value = e.FuenteCantidad;
                // A null link becomes an empty string, so the cell is never left unset.
                ws.Cell(row, 12).Value = e.Vinculo ?? string.Empty;
                // The column count passed here, 12, matches the header count.
                ShadeUnmeasuredRow(ws, row, 12, e);
                row++;
            }
            
            // The total row is the row right after the last element. Its formulas receive row - 1,
            // the last data row. With five elements in rows 4 to 8, totalRow is 9 and the formulas
            // get 8. With no elements, they get 3.
            int totalRow = row;
            ws.Cell(totalRow, 6).Value = StringTable.LazyText8369();
            ws.Cell(totalRow, 7).FormulaA1 = string.Format(StringTable.LazyText8370(), row - 1);
            ws.Cell(totalRow, 8).FormulaA1 = string.Format(StringTable.LazyText8371(), row - 1);
            ws.Range(totalRow, 6, totalRow, 12).Style.Font.SetBold(true);
            
            // The number format runs through the total row, so the totals are shown like the data.
            ws.Range(4, 7, row, 8).Style.NumberFormat.Format = StringTable.LazyText8372();
            // Sizing runs after every value, including the totals, has been written.
            ws.Columns().AdjustToContents();
        }

        /// <summary>
        /// Writes the steel sheet in the same layout as the concrete sheet, with thirteen columns.
        /// A total formula covers only the mass column, and the bar schedule is placed below it.
        /// </summary>
        private void ExportarAcero(IXLWorkbook wb, IEnumerable<ElementoAcero> data, ConfiguracionExportacionDto c)
        {
            var ws = wb.Worksheets.Add(StringTable.GetStringSlot2827());
            ws.Cell(StringTable.LazyText8289()).Value = StringTable.LazyText8373();
            ws.Range(StringTable.LazyText8374()).Merge().Style.Font.SetBold(true).Font.SetFontSize(14).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8375())).Font.SetFontColor(XLColor.White);
            
            int row = 3;

            string[] headers = { StringTable.GetCachedString965(), StringTable.GetStringSlot2971(), StringTable.LazyText8376(), StringTable.LazyText8377(), StringTable.LazyText8378() + Localizer.LengthLabel + StringTable.DecodedString399(), StringTable.LazyText8379() + Localizer.MassLabel + StringTable.DecodedString359() + Localizer.LengthLabel + StringTable.DecodedString399(), StringTable.LazyText8380() + Localizer.MassLabel + StringTable.DecodedString399(), StringTable.GetString2721(), StringTable.LazyText8381(), StringTable.GetCachedString3793(), StringTable.GetStringSlot2967(), StringTable.LazyText8368(), StringTable.LazyText8315() };
            for (int i = 0; i < headers.Length; i++) { ws.Cell(row, i + 1).Value = headers[i]; }
            ws.Range(row, 1, row, headers.Length).Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8382())).Border.SetOutsideBorder(XLBorderStyleValues.Thin);
            row++;

            foreach (var e in data)
            {
                ws.Cell(row, 1).Value = e.ElementId;
                ws.Cell(row, 2).Value = e.TipoAcero;
                ws.Cell(row, 3).Value = e.Diametro;
                ws.Cell(row, 4).Value = e.Grado;
                ws.Cell(row, 5).Value = Localizer.ConvertLength(e.Longitud);
                // The unit weight is rescaled by the mass factor over the length factor. With
                // 2.2046 and 3.2808, 0.994 per metre becomes 0.994 × 2.2046 / 3.2808 ≈ 0.668.
                ws.Cell(row, 6).Value = e.PesoUnitario * Localizer.ConvertMass(1) / Localizer.ConvertLength(1);
                ws.Cell(row, 7).Value = Localizer.ConvertMass(e.PesoTotal);
                ws.Cell(row, 8).Value = e.Cantidad;
                ws.Cell(row, 9).Value = e.ElementoHost;
                ws.Cell(row, 10).Value = e.Nivel;
                ws.Cell(row, 11).Value = e.FuenteCantidad;
                ws.Cell(row, 12).Value = e.Vinculo ?? string.Empty;
                ws.Cell(row, 13).Value = e.NotaCalidad ?? string.Empty;
                ShadeUnmeasuredRow(ws, row, 13, e);
                row++;
            }
            
            int totalRow = row;
            ws.Cell(totalRow, 6).Value = StringTable.LazyText8369();
            ws.Cell(totalRow, 7).FormulaA1 = string.Format(StringTable.LazyText8370(), row - 1);
            ws.Range(totalRow, 6, totalRow, 13).Style.Font.SetBold(true);
            // The length column and the two mass columns get different number formats. Both ranges
            // reach the total row.
            ws.Range(4, 5, row, 5).Style.NumberFormat.Format = StringTable.GetString2552();
            ws.Range(4, 6, row, 7).Style.NumberFormat.Format = StringTable.LazyText8372();
            
            // The schedule starts two rows under the totals, which leaves one blank row. It is
            // written before AdjustToContents so that column widths also fit the schedule.
            WriteRebarScheduleTable(ws, totalRow + 2, data);
            
            ws.Columns().AdjustToContents();
        }

        /// <summary>
        /// Groups the steel elements into per-diameter lines using the profile's rebar rules and
        /// steel waste fraction, then writes a titled eight-column table. Nothing is written when
        /// there are no lines.
        /// </summary>
        private void WriteRebarScheduleTable(IXLWorksheet ws, int row, IEnumerable<ElementoAcero> aceros)
        {
            // The profile's rebar schedule drives the bar yield and the splices.
            var reglamento = Regional.RegionProfileContext.Current.Rebar;
            // The waste is a fraction. The title shows it times 100, so 0.05 appears as 5.
            var desperdicio = Regional.RegionProfileContext.Current.Waste.Acero;
            // With an empty or unmatched input, the count is 0 and the method returns before
            // writing anything.
            var resumen = ResumenBarras.Calcular(ResumenBarras.DeElementos(aceros), reglamento, desperdicio);
            if (resumen.Count == 0) return;

            // The commercial bar length is converted and labelled once. That text is reused in the
            // title and in the last column header.
            string longBarra = string.Format(StringTable.LazyText8383(), Localizer.ConvertLength(reglamento.LongitudComercialM), Localizer.LengthLabel);
            // The title is merged across eight columns, matching the eight headers below.
            ws.Cell(row, 1).Value = string.Format(StringTable.LazyText8384(), reglamento.Norma, longBarra, desperdicio * 100.0);
            ws.Range(row, 1, row, 8).Merge().Style.Font.SetBold(true);
            row++;

            string[] headers =
            {
                StringTable.LazyText8376(), StringTable.LazyText8385(),
                StringTable.LazyText8378() + Localizer.LengthLabel + StringTable.DecodedString399(), StringTable.LazyText8386() + Localizer.MassLabel + StringTable.DecodedString399(),
                StringTable.LazyText8387(), StringTable.LazyText8388() + Localizer.LengthLabel + StringTable.DecodedString399(),
                StringTable.LazyText8389() + Localizer.MassLabel + StringTable.DecodedString399(), StringTable.LazyText8390() + longBarra
            };
            for (int i = 0; i < headers.Length; i++) ws.Cell(row, i + 1).Value = headers[i];
            ws.Range(row, 1, row, headers.Length).Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8382())).Border.SetOutsideBorder(XLBorderStyleValues.Thin);
            row++;

            // start records the first data row so the number formats can cover only the schedule
            // lines.
            int start = row;
            foreach (var l in resumen)
            {
                ws.Cell(row, 1).Value = l.Diametro;
                ws.Cell(row, 2).Value = l.Piezas;
                ws.Cell(row, 3).Value = Localizer.ConvertLength(l.LongitudM);
                ws.Cell(row, 4).Value = Localizer.ConvertMass(l.PesoKg);
                ws.Cell(row, 5).Value = l.EmpalmesNoModelados;
                ws.Cell(row, 6).Value = Localizer.ConvertLength(l.LongitudEmpalmesM);
                ws.Cell(row, 7).Value = Localizer.ConvertMass(l.PesoEmpalmesKg);
                ws.Cell(row, 8).Value = l.VarillasComerciales;
                row++;
            }
            // The format ranges end at row, one past the last line. That is the row where the lap
            // note may be written.
            ws.Range(start, 3, row, 4).Style.NumberFormat.Format = StringTable.GetString2552();
            ws.Range(start, 6, row, 7).Style.NumberFormat.Format = StringTable.GetString2552();

            // The italic note appears only if at least one line has a lap applied. It shows the
            // rule's lap length in diameters, merged across all eight columns.
            if (resumen.Any(r => r.EmpalmesNoModelados > 0))
            {
                ws.Cell(row, 1).Value = string.Format(StringTable.LazyText8391(), reglamento.TraslapeDiametros) + StringTable.LazyText8392();
                ws.Range(row, 1, row, 8).Merge().Style.Font.SetItalic(true);
            }
        }
    }
}
