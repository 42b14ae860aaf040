/*
 * One line of a typical sheet's quantity table: a type's label and how many instances it has.
 */
namespace RalnoVan.Commands.TypicalGenerator;

public sealed record TypicalQInput(string Etiqueta, int Cantidad);
