/*
 * Names WorkbookReader reads: where the document settings file lives, the key holding the price
 * workbook's path, and the part, element and attribute names of the .xlsx (Open XML) package.
 */
namespace Evvilin.Core.Configuration
{
    public static class AppConstants
    {
        // The suite's cost settings, where Costs links the price workbook (003 Budgeting.ConfigManager):
        // %AppData%\Evvilin\Basic\configuracion.json, key RutaLibroPrecios.
        public const string CarpetaAppData = "Evvilin";
        public const string SubcarpetaConfig = "Basic";
        public const string ArchivoDocumentConfiguration = "configuracion.json";
        public const string CampoDocumentConfigRutaArchivo = "RutaLibroPrecios";

        // Sheets of the price workbook (same names as WorkbookReader.HojaPartidas/HojaInsumos).
        public const string XlsxHojaPartidas = "Partidas";
        public const string XlsxHojaInsumos = "Insumos";

        // Package parts.
        public const string XlsxWorkbook = "xl/workbook.xml";
        public const string XlsxWorkbookRels = "xl/_rels/workbook.xml.rels";
        public const string XlsxSharedStrings = "xl/sharedStrings.xml";
        public const string XlsxPrefijoWorksheet = "xl/";
        public const string XlsxTargetAbsoluto = "/";
        public const string XlsxNamespaceRelationships = "officeDocument/2006/relationships";

        // Elements.
        public const string XlsxElementoSheet = "sheet";
        public const string XlsxElementoRelationship = "Relationship";
        public const string XlsxElementoSi = "si";
        public const string XlsxElementoT = "t";
        // Phonetic run: its <t> is a reading aid, not part of the cell text.
        public const string XlsxElementoR = "rPh";
        public const string XlsxElementoRow = "row";
        public const string XlsxElementoC = "c";
        public const string XlsxElementoV = "v";
        public const string XlsxElementoInlinet = "t";

        // Attributes.
        public const string XlsxAtributoNombreSheet = "name";
        public const string XlsxAtributoIdRelacion = "id";
        public const string XlsxAtributoRelId = "Id";
        public const string XlsxAtributoRelTarget = "Target";
        public const string XlsxAtributoRowR = "r";
        public const string XlsxAtributoColR = "r";
        public const string XlsxAtributoColT = "t";

        // Cell types.
        public const string XlsxTipoSharedString = "s";
        public const string XlsxTipoInlineStr = "inlineStr";
        public const string XlsxTipoNumber = "n";
    }
}
