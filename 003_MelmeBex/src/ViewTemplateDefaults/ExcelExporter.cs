/*
 * Builds an .xlsx workbook from a list of schedule tables and reports the outcome in an
 * ExportResult instead of throwing. Export skips empty tables and gives each remaining one its own
 * sheet through AnadirHoja, which writes a merged title, a header row and data rows, then sets up
 * printing. Every sheet name goes through NombreHoja, so it is valid and unique, and the final
 * name is kept so that the optional index sheet can link to it. Cells that parse as numbers are
 * stored as real numbers, and any failure in styling or page setup is logged without stopping the
 * export.
 */
namespace ViewTemplateDefaults
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using App.Resources;
	using ClosedXML.Excel;
	using MelmeBex.Localization;
	using Diagnostics2;

	public static class ExcelExporter
	{
		private const string Fuente = "Calibri";
		/// <summary>
		/// Caps how many data rows column auto-fit measures, so very long tables don't pay for
		/// measuring every row.
		/// </summary>
		private const int FilasParaAjustar = 300;

		private static string Caption => StringTable.GetString4704();

		// Paleta cíclica de colores de pestaña (hojas) y de banda del encabezado,
		// para que cada tabla se distinga de un vistazo sin diseñar nada a mano.
		private static readonly XLColor[] Paleta = new[]
		{
			XLColor.FromArgb(0x1F, 0x73, 0xAD), XLColor.FromArgb(0x2E, 0x9E, 0x5B),
			XLColor.FromArgb(0xD9, 0x77, 0x06), XLColor.FromArgb(0xB4, 0x43, 0x6C),
			XLColor.FromArgb(0x7C, 0x5C, 0xBF), XLColor.FromArgb(0x0E, 0x9A, 0xA7),
			XLColor.FromArgb(0xC0, 0x39, 0x2B), XLColor.FromArgb(0x6B, 0x8E, 0x23),
			XLColor.FromArgb(0x2C, 0x78, 0x73), XLColor.FromArgb(0x8E, 0x44, 0xAD),
			XLColor.FromArgb(0xC6, 0x9A, 0x0D), XLColor.FromArgb(0x34, 0x49, 0x5E)
		};

		private static readonly XLColor Linea = XLColor.FromArgb(0xD6, 0xD6, 0xD6);
		private static readonly XLColor Banda = XLColor.FromArgb(0xF7, 0xF8, 0xFA);
		private static readonly XLColor Pizarra = XLColor.FromArgb(0x1F, 0x29, 0x37);

		/// <summary>Crea un .xlsx con todas las tablas: una hoja por tabla más una hoja índice opcional.</summary>
		public static ExportResult Export(IReadOnlyList<ScheduleData> tablas, string ruta, ExportOptions opc)
		{
			// Exito stays false unless the workbook is saved, so every early return below reports
			// failure along with a message.
			var r = new ExportResult { Ruta = ruta ?? string.Empty };
			if (opc == null) opc = new ExportOptions();

			if (tablas == null || tablas.Count == 0)
			{
				r.Mensaje = Lang.Get("exc.NoTables");
				return r;
			}
			if (string.IsNullOrWhiteSpace(ruta))
			{
				r.Mensaje = Lang.Get("exc.NoPath");
				return r;
			}

			try
			{
				using (var wb = new XLWorkbook())
				{
					wb.Style.Font.FontName = Fuente;
					var entradas = new List<(string Hoja, ScheduleData T)>();

					foreach (var t in tablas)
					{
						if (t == null || t.Vacia) { r.Vacias++; continue; }

						// Hojas counts only sheets already added, so skipped tables don't use up a
						// colour; the thirteenth sheet gets the first colour again.
						var color = Paleta[r.Hojas % Paleta.Length];
						var ws = AnadirHoja(wb, t, color, opc);
						// The sheet name is stored because NombreHoja may have cleaned or numbered
						// it, and the index hyperlinks must point at the real name.
						entradas.Add((ws.Name, t));
						r.Hojas++;
						r.Filas += t.Filas.Count;
					}

					// If every table was null or empty, the using block is left without saving, so
					// no file is written.
					if (r.Hojas == 0)
					{
						r.Mensaje = Lang.Get("exc.NothingToExport");
						return r;
					}

					if (opc.HojaIndice) AnadirIndice(wb, entradas, opc);

					var dir = Path.GetDirectoryName(ruta);
					// Creates any missing parent folder, because SaveAs would fail otherwise; a
					// bare file name has no folder part and skips this step.
					if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
					wb.SaveAs(ruta);
				}
				r.Exito = true;
				return r;
			}
			catch (IOException ex)
			{
				ErrorLogger.LogException(Caption, "Excel.Create", ex.Message, ex);
				r.Mensaje = Lang.Get("exc.IoLocked");
				return r;
			}
			catch (UnauthorizedAccessException ex)
			{
				ErrorLogger.LogException(Caption, "Excel.Create", ex.Message, ex);
				r.Mensaje = Lang.Get("exc.IoLocked");
				return r;
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(Caption, "Excel.Create", ex.Message, ex);
				r.Mensaje = string.Format(CultureInfo.CurrentCulture, Lang.Get("exc.SaveError"), ex.Message);
				return r;
			}
		}

		/// <summary>Añade una hoja con título, cabecera y datos (numéricos reales).</summary>
		private static IXLWorksheet AnadirHoja(XLWorkbook wb, ScheduleData t, XLColor color, ExportOptions opc)
		{
			// Each row in Filas must hold at least Columnas values, because cells are read by
			// index up to ncols minus one.
			var ws = wb.Worksheets.Add(NombreHoja(wb, t.Nombre));
			int ncols = t.Columnas;
			if (opc.ColorPorHoja) ws.TabColor = color;

			// Título (fila 1, combinado) con el nombre de la tabla.
			ws.Cell(1, 1).Value = t.Nombre;
			var titulo = ws.Range(1, 1, 1, ncols);
			titulo.Merge();
			titulo.Style.Fill.BackgroundColor = color;
			titulo.Style.Font.FontColor = XLColor.White;
			titulo.Style.Font.Bold = true;
			titulo.Style.Font.FontSize = 12;
			titulo.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
			titulo.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
			ws.Row(1).Height = 22;

			// Cabecera (fila 2) con texto por encabezado.
			for (int c = 0; c < ncols; c++) ws.Cell(2, c + 1).Value = t.Encabezados[c];
			var cab = ws.Range(2, 1, 2, ncols);
			cab.Style.Font.Bold = true;
			cab.Style.Fill.BackgroundColor = Suavizar(color);
			cab.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
			cab.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
			cab.Style.Alignment.WrapText = true;
			cab.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
			cab.Style.Border.OutsideBorderColor = color;
			ws.Row(2).Height = 26;

			// Datos desde la fila 3; números respetados para ordenar/sumar en Excel.
			int filaDatos = 3;
			foreach (var fila in t.Filas)
			{
				for (int c = 0; c < ncols; c++)
				{
					var celda = ws.Cell(filaDatos, c + 1);
					// Numbers are stored as doubles so Excel can sort and sum them; anything else,
					// including null, becomes text.
					if (TryNum(fila[c], out double num)) celda.Value = num;
					else celda.Value = fila[c] ?? string.Empty;
				}
				filaDatos++;
			}
			// ultFila is the last row written; with rows in Filas it is 2 + Filas.Count, because
			// data starts at row 3.
			int ultFila = filaDatos - 1;

			var datos = ws.Range(3, 1, ultFila, ncols);
			datos.Style.Border.InsideBorder = XLBorderStyleValues.Hair;
			datos.Style.Border.InsideBorderColor = Linea;
			datos.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
			datos.Style.Border.OutsideBorderColor = Linea;
			datos.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

			// Filas en bandas alternas.
			try
			{
				// Shades even sheet rows, which are the second, fourth and later data rows, since
				// data starts on odd row 3; a conditional format keeps the banding right after
				// users sort or filter.
				datos.AddConditionalFormat().WhenIsTrue("=MOD(ROW(),2)=0").Fill.SetBackgroundColor(Banda);
			}
			catch (Exception ignorada) { ErrorLogger.LogException(Caption, "Excel.AdjustColumns", ignorada); }

			// Freezing two rows keeps both the title and the header visible while scrolling.
			if (opc.CongelarEncabezado) ws.SheetView.FreezeRows(2);
			// The filter range starts at the header row so its buttons appear on the headers; it
			// is only added when there is more than one data row.
			if (opc.AutoFiltro && t.Filas.Count > 1) ws.Range(2, 1, ultFila, ncols).SetAutoFilter();

			if (opc.AjustarColumnas)
			{
				// Measures from the header row down to at most row 302, and keeps each width
				// between 9 and 48; for example, with ultFila 1000 only rows 2 to 302 are read.
				try { ws.Columns(1, ncols).AdjustToContents(2, Math.Min(ultFila, FilasParaAjustar + 2), 9, 48); }
				catch (Exception ignorada) { ErrorLogger.LogException(Caption, "Excel.AdjustColumns", ignorada); }
			}

			ConfigurarImpresion(ws, ncols, ultFila);
			return ws;
		}

		/// <summary>Página horizontal, ajustada a 1 página de ancho, encabezado repetido e imprimible.</summary>
		private static void ConfigurarImpresion(IXLWorksheet ws, int ncols, int ultFila)
		{
			try
			{
				ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
				ws.PageSetup.FitToPages(1, 0); // ancho 1 página, altura las que hagan falta
				// Repeats the title and header rows on every printed page.
				ws.PageSetup.SetRowsToRepeatAtTop(1, 2);
				ws.PageSetup.PrintAreas.Add(1, 1, ultFila, ncols);
				ws.PageSetup.Margins.Top = 0.5;
				ws.PageSetup.Margins.Bottom = 0.5;
			}
			catch (Exception ex) { ErrorLogger.LogException(Caption, "Excel.PageSetup", ex); }
		}

		/// <summary>Hoja índice con cada tabla, recuento y enlace a su hoja.</summary>
		private static void AnadirIndice(XLWorkbook wb, List<(string Hoja, ScheduleData T)> tablas, ExportOptions opc)
		{
			// The index is inserted at position 1, so it opens as the first sheet ahead of the
			// table sheets already added.
			var ws = wb.Worksheets.Add(NombreHoja(wb, Lang.Get("exc.Index")), 1);
			ws.TabColor = Pizarra;

			// Row 1 shows the project name, or the localized index label if no project is given;
			// row 2 holds the generation time, row 3 stays blank and row 4 holds the headers.
			ws.Cell(1, 1).Value = string.IsNullOrWhiteSpace(opc.Proyecto) ? Lang.Get("exc.Index") : opc.Proyecto;
			var titulo = ws.Range(1, 1, 1, 4);
			titulo.Merge();
			titulo.Style.Fill.BackgroundColor = Pizarra;
			titulo.Style.Font.FontColor = XLColor.White;
			titulo.Style.Font.Bold = true;
			titulo.Style.Font.FontSize = 13;
			titulo.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
			ws.Row(1).Height = 24;

			ws.Cell(2, 1).Value = string.Format(CultureInfo.CurrentCulture, Lang.Get("exc.Generated"), DateTime.Now.ToString("g", CultureInfo.CurrentCulture));
			ws.Range(2, 1, 2, 4).Merge().Style.Font.FontColor = XLColor.FromArgb(0x6E, 0x6E, 0x73);

			string[] heads = { Lang.Get("exc.ColName"), Lang.Get("exc.ColRows"), Lang.Get("exc.ColCols"), Lang.Get("exc.ColSheet") };
			for (int c = 0; c < heads.Length; c++) ws.Cell(4, c + 1).Value = heads[c];
			var cab = ws.Range(4, 1, 4, 4);
			cab.Style.Font.Bold = true;
			cab.Style.Fill.BackgroundColor = XLColor.FromArgb(0xE2, 0xE8, 0xF0);
			cab.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
			cab.Style.Border.OutsideBorderColor = Linea;

			int fila = 5;
			foreach (var e in tablas)
			{
				string hoja = e.Hoja;
				var t = e.T;
				ws.Cell(fila, 1).Value = t.Nombre;
				ws.Cell(fila, 2).Value = t.Filas.Count;
				ws.Cell(fila, 3).Value = t.Columnas;
				ws.Cell(fila, 4).Value = hoja;
				try
				{
					// If building the link fails, the error is logged and the cell keeps the sheet
					// name as plain text.
					var dst = wb.Worksheet(hoja).Cell(1, 1);
					ws.Cell(fila, 4).SetHyperlink(new XLHyperlink(dst));
					ws.Cell(fila, 4).Style.Font.FontColor = XLColor.FromArgb(0x1F, 0x73, 0xAD);
					ws.Cell(fila, 4).Style.Font.Underline = XLFontUnderlineValues.Single;
				}
				catch (Exception ex) { ErrorLogger.LogException(Caption, "Excel.Hyperlink", ex); }
				fila++;
			}

			// Math.Max stops the range from ending above row 5.
			var cuerpo = ws.Range(5, 1, Math.Max(5, fila - 1), 4);
			cuerpo.Style.Border.InsideBorder = XLBorderStyleValues.Hair;
			cuerpo.Style.Border.InsideBorderColor = Linea;
			cuerpo.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
			cuerpo.Style.Border.OutsideBorderColor = Linea;
			try { ws.Columns(1, 4).AdjustToContents(4, Math.Max(5, fila - 1), 12, 60); }
			catch (Exception ex) { ErrorLogger.LogException(Caption, "Excel.Hyperlink", ex); }
			// Freezes rows 1 to 4 so the title, timestamp and column headers stay in view.
			ws.SheetView.FreezeRows(4);
		}

		/// <summary>Nombre de hoja válido y único (31 car., sin caracteres prohibidos).</summary>
		private static string NombreHoja(XLWorkbook wb, string nombre)
		{
			string limpio = string.IsNullOrWhiteSpace(nombre) ? "Tabla" : nombre.Trim();
			// Replaces each character Excel forbids in sheet names with a hyphen.
			foreach (char c in new[] { '[', ']', ':', '*', '?', '/', '\\' }) limpio = limpio.Replace(c, '-');
			if (limpio.Length > 31) limpio = limpio.Substring(0, 31).Trim();
			if (limpio.Length == 0) limpio = "Tabla";

			string candidato = limpio;
			int n = 2;
			// Excel sheet names must be unique regardless of case, so a clash adds " (2)", " (3)"
			// and so on; for a 31-character name, " (2)" has 4 characters, so the name is cut to
			// 27 characters before the suffix is added.
			while (wb.Worksheets.Any(x => string.Equals(x.Name, candidato, StringComparison.OrdinalIgnoreCase)))
			{
				string suf = " (" + n.ToString(CultureInfo.InvariantCulture) + ")";
				int max = Math.Min(limpio.Length, 31 - suf.Length);
				candidato = limpio.Substring(0, Math.Max(1, max)).Trim() + suf;
				n++;
			}
			return candidato;
		}

		private static bool TryNum(string s, out double v)
		{
			v = 0;
			if (string.IsNullOrWhiteSpace(s)) return false;
			string x = s.Trim().Replace("\u2009", string.Empty).Replace(" ", string.Empty); // finos / NBSP
			// A leading zero followed by a digit or letter marks a code such as "007" and keeps it
			// as text; "0", "0.5" and "0,5" still parse as numbers.
			if (x.Length > 1 && x[0] == '0' && x[1] != '.' && x[1] != ',') return false; // no robar códigos con cero a la izquierda
			// Tries plain numbers in the user's culture, then in the invariant culture, before
			// allowing group separators, so both "1,5" in a comma-decimal locale and "1.5" are
			// accepted.
			return double.TryParse(x, NumberStyles.Float, CultureInfo.CurrentCulture, out v)
				|| double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
				|| double.TryParse(x, NumberStyles.Any, CultureInfo.CurrentCulture, out v)
				|| double.TryParse(x, NumberStyles.Any, CultureInfo.InvariantCulture, out v);
		}

		/// <summary>Mezcla el color con blanco al 80 % para una cabecera sobria.</summary>
		private static XLColor Suavizar(XLColor c)
		{
			// Moves each channel 80 % of the way to 255; for example, red 0x1F (31) becomes 31 +
			// 224 × 0.8 = 210.
			var col = c.Color;
			return XLColor.FromArgb(
				(int)(col.R + (255 - col.R) * 0.80),
				(int)(col.G + (255 - col.G) * 0.80),
				(int)(col.B + (255 - col.B) * 0.80));
		}
	}
}
