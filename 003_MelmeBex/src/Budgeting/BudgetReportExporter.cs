/*
 * Writes budget data to Excel workbooks through ClosedXML and builds the phased schedule those
 * workbooks report on. ExportCashFlow turns precomputed cash-flow rows into one sheet with a total
 * row and a deficit warning. CreateSchedule scales a fixed table of six phases to the contract
 * period, then assigns each budget item wholly to one phase by code prefix. BuildPhases must run
 * before MapPartidasToPhases, because assignments look phases up by name. BuildMonthlyProgress
 * spreads each item's cost over calendar months by how many days its phases overlap each month.
 * ExportProgressWorkbook writes that series and the phase calendar as two sheets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Resources;
using ClosedXML.Excel;
using MelmeBex.Models.Costos;
using ContractDocuments;
using Finishes;

namespace Budgeting
{
    /// <summary>
    /// Exporta a Excel el flujo de caja y el cronograma valorizado del modulo de costos.
    /// </summary>
    public class BudgetReportExporter
    {
        /// <summary>
        /// Reads the company block used in sheet headers and footers. Any exception while loading
        /// configuration yields a default CompanyInfo, so a configuration failure does not abort
        /// the export.
        /// </summary>
        private static CompanyInfo LoadCompanyInfo()
        {
            try
            {
                return new ConfigManager().GetConfig().Empresa;
            }
            catch
            {
                return new CompanyInfo();
            }
        }

        // ------------------------------------------------------------
        // Flujo de caja
        // ------------------------------------------------------------
        public string ExportCashFlow(Presupuesto presupuesto, List<CashFlowCalculator.CashFlowRow> flujo, string ruta)
        {
            // The workbook is disposed when the method returns, after SaveAs has written it.
            using var libro = new XLWorkbook();
            var empresa = LoadCompanyInfo();
            var ws = libro.Worksheets.Add(StringTable.GetString2543());

            // ExcelHelper.SetEncabezadoCorporativo receives the company, a title, the budget name and code, and a width
            // of six columns. It returns the row used below for the column headers.
            var inicioDatos = ExcelHelper.SetEncabezadoCorporativo(ws, empresa, StringTable.GetString2544(), presupuesto.Nombre + StringTable.GetString2545() + presupuesto.Codigo, 6);
            // Saved before inicioDatos advances, so the footer call at the end receives the
            // column-header row.
            int finEncabezado = inicioDatos;

            ws.Cell(inicioDatos, 1).Value = StringTable.GetString2546();
            ws.Cell(inicioDatos, 2).Value = StringTable.GetString2547();
            ws.Cell(inicioDatos, 3).Value = StringTable.GetString2548() + CurrencyService.Codigo + StringTable.DecodedString399();
            ws.Cell(inicioDatos, 4).Value = StringTable.GetString2549() + CurrencyService.Codigo + StringTable.DecodedString399();
            ws.Cell(inicioDatos, 5).Value = StringTable.GetString2550() + CurrencyService.Codigo + StringTable.DecodedString399();
            ws.Cell(inicioDatos, 6).Value = StringTable.GetString2551() + CurrencyService.Codigo + StringTable.DecodedString399();
            ExcelHelper.EstiloEncabezadoTabla(ws.Range(inicioDatos, 1, inicioDatos, 6));
            ws.Row(inicioDatos).Height = 28;
            inicioDatos++;

            // First data row. Zebra shading and the bordered range are measured from here.
            int filaInicial = inicioDatos;
            int correlativo = 1;
            foreach (CashFlowCalculator.CashFlowRow linea in flujo)
            {
                // Numbering starts at 1 and follows the order of flujo, which is not sorted here.
                ws.Cell(inicioDatos, 1).Value = correlativo++;
                ws.Cell(inicioDatos, 2).Value = linea.Etiqueta;
                ws.Cell(inicioDatos, 3).Value = linea.Egreso;
                ws.Cell(inicioDatos, 4).Value = linea.Ingreso;
                ws.Cell(inicioDatos, 5).Value = linea.Saldo;
                ws.Cell(inicioDatos, 6).Value = linea.SaldoAcumulado;

                ws.Range(inicioDatos, 3, inicioDatos, 6).Style.NumberFormat.SetFormat(StringTable.GetString2552());
                // Any row whose running balance is below zero has that cell coloured and bolded.
                if (linea.SaldoAcumulado < 0)
                    ws.Cell(inicioDatos, 6).Style.Font.SetFontColor(XLColor.FromHtml(StringTable.GetString2553())).Font.SetBold();
                // The offset is counted from the first data row, so the second, fourth and later
                // even-placed rows get the stripe colour.
                if ((inicioDatos - filaInicial) % 2 == 1)
                    ws.Range(inicioDatos, 1, inicioDatos, 6).Style.Fill.SetBackgroundColor(ExcelHelper.Cebra);
                inicioDatos++;
            }

            // Skipped when flujo is empty, since inicioDatos - 1 would then be the header row and
            // these ranges would restyle it.
            if (inicioDatos > filaInicial)
            {
                ExcelHelper.EstiloFilaTabla(ws.Range(filaInicial, 1, inicioDatos - 1, 6));
                ws.Range(filaInicial, 1, inicioDatos - 1, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                ws.Range(filaInicial, 3, inicioDatos - 1, 6).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            }

            // On the total row, columns 3 to 5 sum expense, income and net. Column 6 gets no
            // value, although it receives the number format below.
            ws.Cell(inicioDatos, 1).Value = StringTable.GetString2554();
            ws.Range(inicioDatos, 1, inicioDatos, 2).Merge();
            ws.Cell(inicioDatos, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            ws.Cell(inicioDatos, 3).Value = flujo.Sum(r => r.Egreso);
            ws.Cell(inicioDatos, 4).Value = flujo.Sum(r => r.Ingreso);
            ws.Cell(inicioDatos, 5).Value = flujo.Sum(r => r.Saldo);
            ws.Range(inicioDatos, 3, inicioDatos, 6).Style.NumberFormat.SetFormat(StringTable.GetString2552()).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            ExcelHelper.EstiloFilaTotales(ws.Range(inicioDatos, 1, inicioDatos, 6));
            inicioDatos += 2;

            // Min throws on an empty sequence, so an empty flow counts as a zero minimum and
            // produces no warning.
            var saldoMinimo = flujo.Count == 0 ? 0m : flujo.Min(r => r.SaldoAcumulado);
            if (saldoMinimo < 0)
            {
                // The warning quotes the deepest deficit as a positive amount: a minimum running
                // balance of -25,000 is shown as 25,000.
                ExcelHelper.EscribirNota(ws, inicioDatos, 6,
                       StringTable.GetString2555() + CurrencyService.FormatAmount(Math.Abs(saldoMinimo)) + StringTable.GetCachedString1038(),
                       true);
            }

            ws.Column(1).Width = 8;
            ws.Column(2).Width = 18;
            ws.Column(3).Width = 18;
            ws.Column(4).Width = 18;
            ws.Column(5).Width = 18;
            ws.Column(6).Width = 20;
            // Receives the column count, the saved header row, and a footer text built from the
            // company name, budget code and current time.
            ExcelHelper.AConfigurableParaImpresion(ws, 6, finEncabezado, false,
                   string.Format(StringTable.GetString2556(),
                       empresa.Nombre, presupuesto.Codigo, DateTime.Now));

            // The target folder must already exist here, because ExportProgressWorkbook creates
            // its folder and this method does not. ruta is returned unchanged.
            libro.SaveAs(ruta);
            return ruta;
        }

        // ------------------------------------------------------------
        // Cronograma valorizado
        // ------------------------------------------------------------
        public List<AvanceMensual> BuildMonthlyProgress(Presupuesto presupuesto, CronogramaValorizado cronograma)
        {
            // Null inputs give an empty series rather than an exception.
            if (presupuesto == null || cronograma == null)
                return new List<AvanceMensual>();

            int meses = cronograma.DuracionMeses;
            var serie = new List<AvanceMensual>(meses);
            for (int i = 0; i < meses; i++)
            {
                // Months are anchored to the first day of the start month. A start of 15 March
                // gives periods of 1 March, 1 April and so on, one per contract month.
                var periodo = new DateTime(cronograma.FechaInicio.Year, cronograma.FechaInicio.Month, 1)
                    .AddMonths(i);
                serie.Add(new AvanceMensual
                {
                    Mes = i + 1,
                    Periodo = periodo,
                    Etiqueta = periodo.ToString(StringTable.GetString2557(), CultureInfo.CurrentCulture)
                });
            }

            // Flattens every item in the title tree once, so each item can be matched against the
            // assignments.
            var partidas = EnumeratePartidas(presupuesto.Titulos).ToList();
            // Phase Ids must be unique, since ToDictionary throws on a repeated key.
            var fasesPorId = cronograma.Fases.ToDictionary(f => f.Id, f => f);

            foreach (var partida in partidas)
            {
                var asignacionesPartida = cronograma.Asignaciones.Where(a => a.PartidaId == partida.Id).ToList();
                // Items with no assignment are spread evenly over the months. For example, a total
                // of 1,200 over 12 months adds 100 to every month.
                if (asignacionesPartida.Count == 0)
                {
                    // Si no tiene fases asignadas, se reparte uniformemente en todos los meses.
                    decimal reparto = partida.Total / meses;
                    foreach (var avance in serie) avance.CostoMensual += reparto;
                    continue;
                }

                foreach (var asignacion in asignacionesPartida)
                {
                    // Assignments that point to a phase not in cronograma.Fases are ignored, so
                    // that share of the item's cost is left out of the series.
                    if (!fasesPorId.TryGetValue(asignacion.FaseId, out FaseEjecucion fase))
                        continue;

                    // Porcentaje is read as a percentage. An item of 10,000 with 40 in a phase
                    // contributes 4,000 to that phase.
                    decimal montoFase = partida.Total * (asignacion.Porcentaje / 100m);
                    DistributePhaseCost(serie, fase, montoFase, cronograma.FechaInicio);
                }
            }

            // A second pass computes the running total and each month's share of the series' own
            // sum. The last cumulative percentage is therefore 100 whenever any cost was placed.
            decimal acumulado = 0m;
            decimal totalProyecto = serie.Sum(a => a.CostoMensual);
            // A zero sum is replaced by 1 only to avoid dividing by zero. Every cost is zero in
            // that case, so all percentages stay 0.
            if (totalProyecto == 0) totalProyecto = 1;
            foreach (var avance in serie)
            {
                acumulado += avance.CostoMensual;
                avance.CostoAcumulado = acumulado;
                // Monthly costs of 100, 300 and 600 give a total of 1,000. The monthly shares are
                // 10, 30 and 60, and the cumulative shares are 10, 40 and 100.
                avance.PorcentajeMensual = avance.CostoMensual / totalProyecto * 100m;
                avance.PorcentajeAcumulado = avance.CostoAcumulado / totalProyecto * 100m;
            }
            return serie;
        }

        /// <summary>
        /// Adds a phase's amount to each month in proportion to the calendar days the phase covers
        /// in that month, counting both ends, divided by the phase's DuracionDias. Phase days
        /// outside the series' months are not counted anywhere.
        /// </summary>
        private static void DistributePhaseCost(List<AvanceMensual> serie, FaseEjecucion fase, decimal montoFase, DateTime inicioProyecto)
        {
            int diasFase = fase.DuracionDias;
            // A phase with no positive duration or a zero amount adds nothing, which also keeps
            // the division below from dividing by zero.
            if (diasFase <= 0 || montoFase == 0) return;

            foreach (var avance in serie)
            {
                var inicioMes = new DateTime(avance.Periodo.Year, avance.Periodo.Month, 1);
                var finMes = inicioMes.AddMonths(1).AddDays(-1);
                // The overlap runs from the later of the two starts to the earlier of the two
                // ends. For months outside the phase, solapeFin falls before solapeInicio and the
                // month is skipped.
                DateTime solapeInicio = inicioMes > fase.FechaInicio ? inicioMes : fase.FechaInicio;
                DateTime solapeFin = finMes < fase.FechaFin ? finMes : fase.FechaFin;
                if (solapeFin < solapeInicio) continue;

                int diasEnMes = (solapeFin - solapeInicio).Days + 1;
                // Multiplying before dividing keeps decimal precision. For example, 3,000 over a
                // 30-day phase with 22 days in January adds 2,200 to January.
                avance.CostoMensual += montoFase * diasEnMes / diasFase;
            }
        }

        /// <summary>
        /// Walks the title tree depth first: a title's own items come before those of its
        /// subtitles, recursively. Results are produced lazily as the caller iterates.
        /// </summary>
        private static IEnumerable<Partida> EnumeratePartidas(IEnumerable<Titulo> titulos)
        {
            foreach (var titulo in titulos)
            {
                foreach (var partida in titulo.Partidas)
                    yield return partida;
                foreach (var partida in EnumeratePartidas(titulo.SubTitulos))
                    yield return partida;
            }
        }

        // ------------------------------------------------------------
        // Auto-generacion de fases y asignaciones desde el arbol del presupuesto.
        // El calendario de fases sigue una distribucion porcentual fija,
        // escalada a la duracion del cronograma.
        // ------------------------------------------------------------
        private static readonly (string Nombre, double InicioPct, double FinPct)[] Fases = new (string, double, double)[]
        {
            (StringTable.GetString2585(), 0, 0.06),
            (StringTable.GetCachedString835(), 0.04, 0.22),
            (StringTable.GetString794(), 0.15, 0.6),
            (StringTable.GetString2583(), 0.30, 0.92),
            (StringTable.DecodedString259(), 0.50, 0.96),
            (StringTable.GetString2586(), 0.94, 1.0)
        };

        public CronogramaValorizado CreateSchedule(Presupuesto presupuesto)
        {
            var inicio = presupuesto.FechaInicioObra.Date;
            // The period ends the day before the same date PlazoMeses months later, so a start of
            // 15 March with 6 months ends on 14 September. A zero or negative term is treated as
            // one month.
            var fin = inicio.AddMonths(Math.Max(1, presupuesto.PlazoMeses)).AddDays(-1);
            var cronograma = new CronogramaValorizado
            {
                PresupuestoId = presupuesto.Id,
                FechaInicio = inicio,
                FechaFin = fin
            };
            // The order matters: MapPartidasToPhases reads the phases that BuildPhases has just
            // created.
            BuildPhases(cronograma);
            MapPartidasToPhases(presupuesto, cronograma);
            return cronograma;
        }

        /// <summary>
        /// Replaces the phases with the six rows of the Fases table, applying each row's start and
        /// end fractions to the schedule's inclusive day count. The table's ranges overlap, so
        /// consecutive phases share days.
        /// </summary>
        public void BuildPhases(CronogramaValorizado cronograma)
        {
            cronograma.Fases.Clear();
            // Counts days inclusively. A period of one day or less falls back to 180 days for
            // placing the phases, while the last phase still ends at FechaFin.
            int diasTotales = (cronograma.FechaFin - cronograma.FechaInicio).Days + 1;
            if (diasTotales <= 1)
                diasTotales = 180;

            for (int i = 0; i < Fases.Length; i++)
            {
                var (nombre, inicioPct, finPct) = Fases[i];
                // Offsets use Math.Round's default round-half-to-even rule. For 365 days, the
                // second phase starts at 0.04 × 365 = 14.6, so day 15 after the start. It ends at
                // 0.22 × 365 = 80.3, rounded to 80, minus 1, so day 79.
                var inicio = cronograma.FechaInicio.AddDays(Math.Round(diasTotales * inicioPct));
                // The last phase always ends exactly at FechaFin, so rounding cannot leave the
                // final days uncovered.
                var fin = i == Fases.Length - 1
                    ? cronograma.FechaFin
                    : cronograma.FechaInicio.AddDays(Math.Round(diasTotales * finPct) - 1);

                // Orden is 1-based in table order. An end earlier than the start, which can happen
                // on very short periods, is clamped to the start day.
                cronograma.Fases.Add(new FaseEjecucion
                {
                    Nombre = nombre,
                    FechaInicio = inicio,
                    FechaFin = fin < inicio ? inicio : fin,
                    Orden = i + 1
                });
            }
        }

        /// <summary>
        /// Assigns each budget item 100 percent to the phase whose name GetPhaseName returns. Items
        /// whose name is not among the phases get no assignment, and BuildMonthlyProgress later
        /// spreads them evenly.
        /// </summary>
        public void MapPartidasToPhases(Presupuesto presupuesto, CronogramaValorizado cronograma)
        {
            // Phase names must be unique, since ToDictionary throws on a repeated key. The lookup
            // uses the name string itself.
            var fasesPorPrefijo = cronograma.Fases.ToDictionary(f => f.Nombre, f => f.Id);
            // Previous assignments are cleared, so repeated calls do not pile up duplicates.
            cronograma.Asignaciones.Clear();
            foreach (var partida in EnumeratePartidas(presupuesto.Titulos))
            {
                string categoria = GetPhaseName(partida.Codigo);
                if (fasesPorPrefijo.TryGetValue(categoria, out string faseId))
                {
                    cronograma.Asignaciones.Add(new AsignacionPartidaFase
                    {
                        PartidaId = partida.Id,
                        FaseId = faseId,
                        Porcentaje = 100m
                    });
                }
            }
        }

        /// <summary>
        /// Checks code prefixes in order and returns the first match, so an earlier group wins when
        /// a code matches prefixes from two groups. The names returned are the same StringTable
        /// entries as the second to fifth rows of Fases, so the first and last phases never receive
        /// items. A code matching no prefix goes to the fifth phase.
        /// </summary>
        private static string GetPhaseName(string codigo)
        {
            // codigo must not be null, because StartsWith is called on it directly.
            if (codigo.StartsWith(StringTable.GetCachedString1059()) || codigo.StartsWith(StringTable.GetString2575()) || codigo.StartsWith(StringTable.GetString2576()))
                return StringTable.GetCachedString835();
            if (codigo.StartsWith(StringTable.GetString2577()) || codigo.StartsWith(StringTable.GetString2578()))
                return StringTable.GetString794();
            if (codigo.StartsWith(StringTable.GetString2579()) || codigo.StartsWith(StringTable.GetString2580()) || codigo.StartsWith(StringTable.GetString2581())
                || codigo.StartsWith(StringTable.GetString2582()))
                return StringTable.GetString2583();
            // This prefix also maps to the third phase, but only after all the groups above have
            // been tried.
            if (codigo.StartsWith(StringTable.GetString2584())) return StringTable.GetString794();
            return StringTable.DecodedString259();
        }

        /// <summary>
        /// Computes the monthly series first, then writes it and the phase calendar to two sheets
        /// that share one subtitle and one footer.
        /// </summary>
        public string ExportProgressWorkbook(Presupuesto presupuesto, CronogramaValorizado cronograma, string ruta)
        {
            List<AvanceMensual> serie = BuildMonthlyProgress(presupuesto, cronograma);

            using (var libro = new XLWorkbook())
            {
                var empresa = LoadCompanyInfo();
                // The subtitle joins the budget name, the code and the schedule's start and end
                // dates, and is reused on both sheets.
                string subtitulo = presupuesto.Nombre + StringTable.GetString2545() + presupuesto.Codigo + StringTable.GetString2545()
                                   + string.Format(StringTable.GetString2558(), cronograma.FechaInicio, cronograma.FechaFin);
                string piePagina = string.Format(StringTable.GetString2556(), empresa.Nombre, presupuesto.Codigo, DateTime.Now);

                // Hoja 1: curva S valorizada.
                var wsCurva = libro.Worksheets.Add(StringTable.GetString2559());
                var inicioDatos = ExcelHelper.SetEncabezadoCorporativo(wsCurva, empresa, StringTable.GetString2560(), subtitulo, 6);
                int finEncabezado = inicioDatos;

                wsCurva.Cell(inicioDatos, 1).Value = StringTable.GetString2546();
                wsCurva.Cell(inicioDatos, 2).Value = StringTable.GetString2547();
                wsCurva.Cell(inicioDatos, 3).Value = StringTable.GetString2561() + CurrencyService.Codigo + StringTable.DecodedString399();
                wsCurva.Cell(inicioDatos, 4).Value = StringTable.GetString2562() + CurrencyService.Codigo + StringTable.DecodedString399();
                wsCurva.Cell(inicioDatos, 5).Value = StringTable.GetString2563();
                wsCurva.Cell(inicioDatos, 6).Value = StringTable.GetString2564();
                ExcelHelper.EstiloEncabezadoTabla(wsCurva.Range(inicioDatos, 1, inicioDatos, 6));
                wsCurva.Row(inicioDatos).Height = 28;
                inicioDatos++;

                int filaInicial = inicioDatos;
                // Writes one row per month of the series, in month order.
                foreach (var avance in serie)
                {
                    wsCurva.Cell(inicioDatos, 1).Value = avance.Mes;
                    wsCurva.Cell(inicioDatos, 2).Value = avance.Etiqueta;
                    wsCurva.Cell(inicioDatos, 3).Value = avance.CostoMensual;
                    wsCurva.Cell(inicioDatos, 3).Style.NumberFormat.SetFormat(StringTable.GetString2552());
                    wsCurva.Cell(inicioDatos, 4).Value = avance.CostoAcumulado;
                    wsCurva.Cell(inicioDatos, 4).Style.NumberFormat.SetFormat(StringTable.GetString2552());
                    // Percentages are stored as fractions, so a 12.5 percent month is written as
                    // 0.125.
                    wsCurva.Cell(inicioDatos, 5).Value = avance.PorcentajeMensual / 100m;
                    wsCurva.Cell(inicioDatos, 5).Style.NumberFormat.SetFormat(StringTable.GetString2565());
                    wsCurva.Cell(inicioDatos, 6).Value = avance.PorcentajeAcumulado / 100m;
                    wsCurva.Cell(inicioDatos, 6).Style.NumberFormat.SetFormat(StringTable.GetString2565());

                    if ((inicioDatos - filaInicial) % 2 == 1)
                        wsCurva.Range(inicioDatos, 1, inicioDatos, 6).Style.Fill.SetBackgroundColor(ExcelHelper.Cebra);
                    inicioDatos++;
                }

                // As in the cash-flow sheet, this is skipped for an empty series, so the header
                // row is not restyled.
                if (inicioDatos > filaInicial)
                {
                    ExcelHelper.EstiloFilaTabla(wsCurva.Range(filaInicial, 1, inicioDatos - 1, 6));
                    wsCurva.Range(filaInicial, 3, inicioDatos - 1, 6).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                }

                wsCurva.Cell(inicioDatos, 1).Value = StringTable.GetString2566();
                wsCurva.Range(inicioDatos, 1, inicioDatos, 2).Merge();
                wsCurva.Cell(inicioDatos, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                // The total row sums only the monthly cost. The cumulative and percentage columns
                // are left blank.
                wsCurva.Cell(inicioDatos, 3).Value = serie.Sum(a => a.CostoMensual);
                wsCurva.Cell(inicioDatos, 3).Style.NumberFormat.SetFormat(StringTable.GetString2552()).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                ExcelHelper.EstiloFilaTotales(wsCurva.Range(inicioDatos, 1, inicioDatos, 6));

                wsCurva.Column(1).Width = 8;
                wsCurva.Column(2).Width = 18;
                wsCurva.Column(3).Width = 20;
                wsCurva.Column(4).Width = 22;
                wsCurva.Column(5).Width = 13;
                wsCurva.Column(6).Width = 15;
                ExcelHelper.AConfigurableParaImpresion(wsCurva, 6, finEncabezado, false, piePagina);

                // Hoja 2: fases del proyecto y su calendario.
                var wsFases = libro.Worksheets.Add(StringTable.GetString2567());
                // This sheet has five columns, so the header helper and the footer call receive 5
                // instead of 6.
                var inicioFases = ExcelHelper.SetEncabezadoCorporativo(wsFases, empresa, StringTable.GetString2568(), subtitulo, 5);
                int finFasesEncabezado = inicioFases;

                wsFases.Cell(inicioFases, 1).Value = StringTable.GetString2569();
                wsFases.Cell(inicioFases, 2).Value = StringTable.GetString2570();
                wsFases.Cell(inicioFases, 3).Value = StringTable.GetString2571();
                wsFases.Cell(inicioFases, 4).Value = StringTable.GetString2572();
                wsFases.Cell(inicioFases, 5).Value = StringTable.GetString2573();
                ExcelHelper.EstiloEncabezadoTabla(wsFases.Range(inicioFases, 1, inicioFases, 5));
                inicioFases++;

                int filaFases = inicioFases;
                // Rows follow Orden, not the list order of cronograma.Fases.
                foreach (var fase in cronograma.Fases.OrderBy(f => f.Orden))
                {
                    wsFases.Cell(inicioFases, 1).Value = fase.Orden;
                    wsFases.Cell(inicioFases, 2).Value = fase.Nombre;
                    wsFases.Cell(inicioFases, 3).Value = fase.FechaInicio;
                    wsFases.Cell(inicioFases, 3).Style.DateFormat.SetFormat(StringTable.GetString2574());
                    wsFases.Cell(inicioFases, 4).Value = fase.FechaFin;
                    wsFases.Cell(inicioFases, 4).Style.DateFormat.SetFormat(StringTable.GetString2574());
                    // DuracionDias is read from the phase itself, the same value
                    // DistributePhaseCost divides by.
                    wsFases.Cell(inicioFases, 5).Value = fase.DuracionDias;

                    if ((inicioFases - filaFases) % 2 == 1)
                        wsFases.Range(inicioFases, 1, inicioFases, 5).Style.Fill.SetBackgroundColor(ExcelHelper.Cebra);
                    inicioFases++;
                }

                if (inicioFases > filaFases)
                {
                    ExcelHelper.EstiloFilaTabla(wsFases.Range(filaFases, 1, inicioFases - 1, 5));
                    wsFases.Range(filaFases, 1, inicioFases - 1, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    wsFases.Range(filaFases, 3, inicioFases - 1, 5).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                }

                wsFases.Column(1).Width = 9;
                wsFases.Column(2).Width = 40;
                wsFases.Column(3).Width = 14;
                wsFases.Column(4).Width = 14;
                wsFases.Column(5).Width = 10;
                ExcelHelper.AConfigurableParaImpresion(wsFases, 5, finFasesEncabezado, false, piePagina);

                // Creates the target folder if needed before saving. An existing folder is left as
                // it is.
                string carpeta = Path.GetDirectoryName(ruta);
                if (carpeta != string.Empty)
                    Directory.CreateDirectory(carpeta ?? StringTable.GetCachedString1038());
                libro.SaveAs(ruta);
                return ruta;
            }
        }
    }
}
