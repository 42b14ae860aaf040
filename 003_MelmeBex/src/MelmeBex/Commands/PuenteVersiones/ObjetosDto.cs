/*
 * Plain settable carriers with no behaviour. PatronDto holds one fill pattern as a list of number
 * arrays. AparienciaDto holds one appearance element: its property tree, texture and scale, and
 * four pattern slots, each paired with a colour byte array.
 */
using System.Collections.Generic;

namespace MelmeBex.Commands.PuenteVersiones
{
    // ── Patron ────────────────────────────────────────────────────────────────
    public sealed class PatronDto
    {
        public string       Nombre  { get; set; } = "";
        public bool         Modelo  { get; set; }
        public bool         Solido  { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so lines can be added straight away.
        /// </summary>
        public List<double[]> Lineas { get; set; } = new List<double[]>();
    }

    // ── Propiedad de apariencia (hija) ────────────────────────────────────────
    public sealed class PropAparienciaDto
    {
        public string                     PropName   { get; set; } = "";
        public string                     PropType   { get; set; } = "";
        /// <summary>
        /// Unlike PropName and PropType, which default to empty strings, this and the members below
        /// have no default and stay null until assigned.
        /// </summary>
        public double[]                   Values     { get; set; }
        public string                     Style      { get; set; }
        public string                     ConEsquema { get; set; }
        /// <summary>
        /// Holds child properties of this same type, so properties can nest to any depth.
        /// </summary>
        public List<PropAparienciaDto>    Con        { get; set; }
    }

    // ── Elemento de apariencia ────────────────────────────────────────────────
    public sealed class AparienciaDto
    {
        public string                  Esquema           { get; set; }
        public List<PropAparienciaDto> Props             { get; set; }
        public string                  Asset             { get; set; }
        public string                  NombreElemento    { get; set; }
        public string                  Textura           { get; set; }
        public double                  EscalaX           { get; set; }
        public double                  EscalaY           { get; set; }
        /// <summary>
        /// Nothing here checks the length of this or the other colour byte arrays.
        /// </summary>
        public byte[]                  ColorRender       { get; set; }
        public bool                    UsarRenderEnSombreado { get; set; }
        /// <summary>
        /// Each pattern name from here on is followed by the byte array that holds its colour.
        /// </summary>
        public string                  SupFrente         { get; set; }
        public byte[]                  SupFrenteColor    { get; set; }
        public string                  SupFondo          { get; set; }
        public byte[]                  SupFondoColor     { get; set; }
        public string                  CorteFrente       { get; set; }
        public byte[]                  CorteFrenteColor  { get; set; }
        public string                  CorteFondo        { get; set; }
        public byte[]                  CorteFondoColor   { get; set; }
    }
}
