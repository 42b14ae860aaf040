/*
 * The small states the ExportService helpers take by ref (declared in ExportService.IfcAndHelpers): a sheet
 * with its next row, the cover section with its
 * alignment, the export row list with the region's units, and the IFC writer's id counter, text,
 * owner-history id and element ids. Estilos: the heading style and number formats of the PDF
 * tables (the styles ApplyDocumentStyles defines).
 */
using System.Collections.Generic;
using System.Text;
using ClosedXML.Excel;
using Excavation;
using MelmeBex.Models.Metrados;
using MigraDoc.DocumentObjectModel;

namespace App.Quantities
{
    public partial class ExportService
    {
        private struct SheetWriter
        {
            public IXLWorksheet ws;
            public int fila;
        }

        private struct CoverSection
        {
            public Section cover;
            public ParagraphAlignment Alinea;
        }

        private struct QuantityList
        {
            public List<ExportRow> lista;
            public RegionProfileAdapter Layout;
        }

        private struct ExportState
        {
            public int id;
            public StringBuilder sb;
            public int owner;
            public List<int> elementIds;
            public int procesados;
        }

        private static class Estilos
        {
            public const string H1 = "Subtitulo";
            public const string F0 = "{0:N0}";
            public const string F1 = "{0:N1}";
            public const string F2 = "{0:N2}";
            public const string F3 = "{0:N3}";
            public static readonly Unit Espacio = Unit.FromPoint(6);
        }
    }
}
