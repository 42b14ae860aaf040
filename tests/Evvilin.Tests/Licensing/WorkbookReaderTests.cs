/*
 * Writes a small .xlsx package by hand, one XML part per zip entry, and loads it with
 * WorkbookReader.LoadPriceBookCached to check the price book it yields; a second test feeds a file
 * that is not a zip at all. MakeWorkbook links workbook.xml to its two sheets through the rels
 * part, and the sheets point into sharedStrings.xml by index, so all five parts must agree for the
 * reader to find anything.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Licensing;
using Xunit;

namespace Evvilin.Tests.Licensing
{
    /// <summary>
    /// xUnit runs test classes that share a collection name one after another, never in parallel
    /// with each other.
    /// </summary>
    [Collection("Licensing")]
    public class WorkbookReaderTests
    {
        private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        private static void Part(ZipArchive zip, string name, string xml)
        {
            // Disposing the writer closes the entry stream, and a ZipArchive in Create mode allows
            // only one open entry at a time, so each part is closed before the next one is
            // created; the encoding writes no byte order mark.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(xml);
        }

        private static string Row(int r, string cells) => "<row r=\"" + r + "\">" + cells + "</row>";

        /// <summary>A price workbook as Excel saves it: sheets named in workbook.xml, reached through rels, shared and inline strings.</summary>
        private static string MakeWorkbook()
        {
            string path = Path.Combine(TempProfile.Root, "precios-" + Guid.NewGuid().ToString("N") + ".xlsx");
            Directory.CreateDirectory(TempProfile.Root);
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                Part(zip, "xl/workbook.xml", "<workbook xmlns=\"" + Main + "\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>"
                    + "<sheet name=\"Partidas\" sheetId=\"1\" r:id=\"rId1\"/><sheet name=\"Insumos\" sheetId=\"2\" r:id=\"rId2\"/></sheets></workbook>");
                // rId1 gives a target relative to xl/ and rId2 an absolute package path, so the
                // reader has to resolve both forms.
                Part(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Target=\"/xl/worksheets/sheet2.xml\"/></Relationships>");
                // Entry 1 is rich text in two runs plus a phonetic rPh run; the expected "Muro de
                // ladrillo" means the runs are joined and the phonetic "x" is dropped.
                Part(zip, "xl/sharedStrings.xml", "<sst xmlns=\"" + Main + "\"><si><t>Moneda: PEN</t></si><si><r><t>Muro </t></r><r><t>de ladrillo</t></r><rPh sb=\"0\" eb=\"4\"><t>x</t></rPh></si></sst>");
                // E5 holds the formula 1+1 with a cached 12.5, and 12.5 is expected; P-02 has a
                // price of −3, and p-01 repeats P-01 in another case with 99, yet the book keeps
                // one item priced 12.5.
                Part(zip, "xl/worksheets/sheet1.xml", "<worksheet xmlns=\"" + Main + "\"><sheetData>"
                    + Row(2, "<c r=\"A2\" t=\"s\"><v>0</v></c>")
                    + Row(4, "<c r=\"A4\" t=\"inlineStr\"><is><t>HDR</t></is></c><c r=\"E4\"><v>1</v></c>")
                    + Row(5, "<c r=\"A5\" t=\"inlineStr\"><is><t>P-01</t></is></c><c r=\"B5\" t=\"s\"><v>1</v></c><c r=\"C5\" t=\"inlineStr\"><is><t>m2</t></is></c><c r=\"E5\"><f>1+1</f><v>12.5</v></c>")
                    + Row(6, "<c r=\"A6\" t=\"inlineStr\"><is><t>P-02</t></is></c><c r=\"E6\"><v>-3</v></c>")
                    + Row(7, "<c r=\"A7\" t=\"inlineStr\"><is><t>p-01</t></is></c><c r=\"E7\"><v>99</v></c>")
                    + "</sheetData></worksheet>");
                // "1.234,50" must come back as 1234.50: the dot groups thousands and the comma
                // marks the decimals.
                Part(zip, "xl/worksheets/sheet2.xml", "<worksheet xmlns=\"" + Main + "\"><sheetData>"
                    + Row(5, "<c r=\"A5\" t=\"inlineStr\"><is><t>I-01</t></is></c><c r=\"E5\" t=\"inlineStr\"><is><t>1.234,50</t></is></c>")
                    + "</sheetData></worksheet>");
            }
            return path;
        }

        [Fact]
        public void PriceWorkbookGivesItemsFromRowFiveWithCachedValues()
        {
            Budget book = WorkbookReader.LoadPriceBookCached(MakeWorkbook());

            Assert.Equal("PEN", book.Moneda);
            Assert.Single(book.Partidas);
            PriceItem item = book.Partidas["P-01"];
            Assert.Equal("Muro de ladrillo", item.Descripcion);
            Assert.Equal("m2", item.Unidad);
            Assert.Equal(12.5m, book.GetPrice(" p-01 "));
            Assert.Null(book.GetPrice("P-02"));
            Assert.Equal(1234.50m, book.Insumos["I-01"]);
        }

        [Fact]
        public void UnreadableWorkbookGivesAnEmptyBook()
        {
            string path = Path.Combine(TempProfile.Root, "roto.xlsx");
            Directory.CreateDirectory(TempProfile.Root);
            // The file must give a book marked unavailable; an exception here would fail the test.
            File.WriteAllText(path, "not a zip");
            Assert.False(WorkbookReader.LoadPriceBookCached(path).Disponible);
        }
    }
}
