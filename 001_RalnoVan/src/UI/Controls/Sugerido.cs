/*
 * Immutable holder pairing a value with an optional note; only the constructor sets them.
 */
using System.Windows;
namespace RalnoVan.UI.Controls
{
    /// <summary>Valor sugerido con su nota aparte, para mostrar el dato
    /// limpio y la nota al lado.</summary>
    public sealed class Sugerido
    {
        public Sugerido(object valor, string? nota = null) { Valor = valor; Nota = nota; }
        public object Valor { get; }
        public string? Nota { get; }
    }
}
