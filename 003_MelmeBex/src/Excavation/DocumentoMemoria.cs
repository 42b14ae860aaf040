/*
 * Holds the in-memory model of a descriptive report. ReportMetadata carries cover data, labels,
 * signers and a tree of ReportSection, and each section holds an ordered list of ContentBlock
 * items (TextParagraph, BulletList, TableBlock) plus nested sub-sections. The types hold only data
 * and one label lookup; nothing here renders or validates, so consumers must interpret levels,
 * column indices and label keys themselves. Strings and collections start non-null, except
 * LogoPath and Membrete, so a fresh object can be walked without null checks. Etiquetas uses the
 * default comparer, so label keys are case-sensitive.
 */
using System.Collections.Generic;
using MelmeBex.Models.MemoriaDescriptiva;
using App.Resources;
using Budgeting;
using Excavation;

namespace Excavation
{
    /// <summary>
    /// The base is empty, so blocks differ only by concrete type, and a consumer must type-test
    /// each entry of Blocks.
    /// </summary>
    public abstract class ContentBlock { }
}

namespace App.Quantities
{
    /// <summary>Párrafo de cuerpo.</summary>
    public sealed class TextParagraph : ContentBlock
    {
        public string Text { get; set; } = "";
        public bool Bold { get; set; }

        /// <summary>
        /// With this constructor Text stays empty and Bold false, which suits object initializers.
        /// </summary>
        public TextParagraph() { }

        public TextParagraph(string text, bool bold = false)
        {
            Text = text;
            Bold = bold;
        }
    }

    /// <summary>Lista con viñetas.</summary>
    public sealed class BulletList : ContentBlock
    {
        /// <summary>
        /// Each string is one bullet, kept in list order.
        /// </summary>
        public List<string> Items { get; set; } = new();
    }

    /// <summary>Tabla con cabecera y columnas opcionalmente alineadas a la derecha.</summary>
    public sealed class TableBlock : ContentBlock
    {
        public List<string> Headers { get; set; } = new();
        /// <summary>
        /// Each inner list is one row; nothing checks that a row has as many cells as Headers.
        /// </summary>
        public List<List<string>> Rows { get; set; } = new();
        /// <summary>
        /// Holds the column indices to right-align; nothing checks that they fall within Headers.
        /// </summary>
        public HashSet<int> RightAlignedColumns { get; set; } = new();
    }
}

namespace Excavation
{
    /// <summary>
    /// Una sección del documento, con su nivel, título, bloques y sub‑secciones anidadas.
    /// </summary>
    public sealed class ReportSection
    {
        /// <summary>
        /// Starts at 1; nothing ties it to the nesting depth under SubSections, so the two are set
        /// independently.
        /// </summary>
        public int Level { get; set; } = 1;
        public string Heading { get; set; } = "";
        public List<ContentBlock> Blocks { get; set; } = new();
        /// <summary>
        /// Sections nest recursively with no depth limit, so consumers walking the tree must
        /// recurse.
        /// </summary>
        public List<ReportSection> SubSections { get; set; } = new();
    }

    /// <summary>
    /// Modelo de documento de Memoria Descriptiva: datos de portada, rótulos, firmantes,
    /// etiquetas y secciones.
    /// </summary>
    public sealed class ReportMetadata
    {
        /// <summary>
        /// The default title applies unless a caller replaces it.
        /// </summary>
        public string Title { get; set; } = "MEMORIA DESCRIPTIVA";
        /// <summary>
        /// The default comes from StringTable at construction time.
        /// </summary>
        public string LanguageCode { get; set; } = StringTable.DecodedString395();

        // Portada / datos de proyecto
        public string ProjectName { get; set; } = "";
        /// <summary>
        /// Cover fields start as empty strings rather than null, so they can be written out without
        /// checks.
        /// </summary>
        public string ClientName { get; set; } = "";
        public string ContractorName { get; set; } = "";
        public string Location { get; set; } = "";
        public string CountryName { get; set; } = "";
        public string FileCode { get; set; } = "";
        public string DateText { get; set; } = "";
        public string DateShort { get; set; } = "";

        // Marca
        public string? LogoPath { get; set; }

        // Rótulos de la Portada
        public string LblProject { get; set; } = "";
        public string LblClient { get; set; } = "";
        public string LblContractor { get; set; } = "";
        public string LblLocation { get; set; } = "";
        public string LblCountry { get; set; } = "";
        public string LblFile { get; set; } = "";
        public string LblDate { get; set; } = "";
        // encabezado / pie
        public string LblPage { get; set; } = "";
        public string LblOf { get; set; } = "";
        public string TocTitle { get; set; } = "";                       // título del Índice
        public string FooterText { get; set; } = "";                     // texto del pie
        /// <summary>
        /// Like LanguageCode, the default is read from StringTable when the object is created.
        /// </summary>
        public string CountryCode { get; set; } = StringTable.GetString436();

        /// <summary>
        /// This defaults to true, so the index is included unless a caller turns it off.
        /// </summary>
        public bool IncluirIndice { get; set; } = true;

        public List<ProfesionalResponsable> Firmantes { get; set; } = new();
        /// <summary>
        /// These are the top-level sections; deeper ones live under each section's SubSections.
        /// </summary>
        public List<ReportSection> Sections { get; set; } = new();

        /// <summary>Etiquetas de UI por clave.</summary>
        public Dictionary<string, string> Etiquetas { get; set; } = new();

        /// <summary>Devuelve la etiqueta de la clave, o el valor predeterminado si falta o está vacía.</summary>
        public string GetLabel(string pk, string predeterminado)
            => Etiquetas.TryGetValue(pk, out var valor) && !string.IsNullOrWhiteSpace(valor) ? valor : predeterminado;

        /// <summary>
        /// This is nullable and starts null, so consumers must handle a report with no title block
        /// settings.
        /// </summary>
        public TitleBlockSettings? Membrete { get; set; }
    }
}
