/*
 * Writes the MEP inventory to an Excel workbook with ClosedXML: one sheet with a header row
 * (the window's column titles) and one row per table: discipline, category, table name, element
 * count and unit. An existing file at the path is replaced.
 */
using System.Collections.Generic;
using ClosedXML.Excel;
using Electrical.Catalog;
using SelreTix.Localization;

namespace SelreTix.Core.Exportacion
{
    public static class ExportadorMetrados
    {
        public const string Hoja = "Metrados MEP";

        public static void Exportar(string ruta, IList<SummaryRow> filas)
        {
            using (var libro = new XLWorkbook())
            {
                IXLWorksheet hoja = libro.Worksheets.Add(Hoja);
                string[] titulos = { "Doc_ColDisciplina", "Doc_ColCategoria", "Doc_ColTabla", "Doc_ColElementos", "Doc_ColUnidad" };
                for (int c = 0; c < titulos.Length; c++) hoja.Cell(1, c + 1).Value = Lang.Get(titulos[c]);
                hoja.Row(1).Style.Font.Bold = true;
                int r = 2;
                foreach (SummaryRow fila in filas)
                {
                    hoja.Cell(r, 1).Value = fila.Disciplina;
                    hoja.Cell(r, 2).Value = fila.Categoria;
                    hoja.Cell(r, 3).Value = fila.NombreTabla;
                    hoja.Cell(r, 4).Value = fila.Elementos;
                    hoja.Cell(r, 5).Value = fila.Unidad;
                    r++;
                }
                hoja.Columns().AdjustToContents();
                libro.SaveAs(ruta);
            }
        }
    }
}
