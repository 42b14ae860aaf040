/*
 * One strip-footing type of a typical sheet: footings of the same width and depth, its label, its
 * representative (the first read) and how many footings it groups.
 */
namespace RalnoVan.Commands.TypicalGenerator;

public sealed class StripFootingType
{
    public string Etiqueta { get; set; } = string.Empty;
    public StripFootingRecord Representante { get; set; } = new StripFootingRecord();
    public int Instancias { get; set; }
}
