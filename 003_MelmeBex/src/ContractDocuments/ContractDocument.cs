/*
 * Holds the values needed to lay out a contract PDF as settable properties: titles, header and
 * footer text, page labels, summary pairs, clause sections, parties, signature labels and an
 * optional letterhead. It has no behavior of its own.
 */
using System.Collections.Generic;
using App.Resources;
using Budgeting;
using MelmeBex.Models.Contratos;
using Excavation;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ContractDocuments
{
    public sealed class ContractDocument
    {
        private string? _logoPath;

        /// <summary>
        /// Text properties start from one shared string table value, except LanguageCode, which has
        /// its own default.
        /// </summary>
        public string Title { get; set; } = StringTable.DecodedString195();
        public string Subtitle { get; set; } = StringTable.DecodedString195();
        public string LanguageCode { get; set; } = StringTable.DecodedString395();
        public string? LogoPath
        {
            get => _logoPath;
            set => _logoPath = value;
        }
        public string HeaderText { get; set; } = StringTable.DecodedString195();
        public string FooterText { get; set; } = StringTable.DecodedString195();
        public string LblPage { get; set; } = StringTable.DecodedString195();
        public string LblOf { get; set; } = StringTable.DecodedString195();

        /// <summary>
        /// The collections are get-only and created empty, so callers fill them in place, and
        /// entries keep the order in which they were added.
        /// </summary>
        public List<(string, string)> Resumen { get; } = new();
        public List<ReportSection> Clausulas { get; } = new();

        public string FirmasCierre { get; set; } = StringTable.DecodedString195();
        public string FirmaContratistaLbl { get; set; } = StringTable.DecodedString195();
        public string FirmaPropietarioLbl { get; set; } = StringTable.DecodedString195();
        public string FirmaDocLbl { get; set; } = StringTable.DecodedString195();

        /// <summary>
        /// Both parties start as fresh instances. Membrete and LogoPath start unset, so consumers
        /// must allow for null.
        /// </summary>
        public ParteContractual Propietario { get; set; } = new();
        public ParteContractual Contratista { get; set; } = new();
        public string ResponsableTecnico { get; set; } = StringTable.DecodedString195();
        public string NombreObra { get; set; } = StringTable.DecodedString195();
        public string FechaTexto { get; set; } = StringTable.DecodedString195();
        public TitleBlockSettings? Membrete { get; set; }
    }
}
