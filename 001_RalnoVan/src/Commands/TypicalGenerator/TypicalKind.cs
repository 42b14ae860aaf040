/*
 * Which kind of element a typical sheet details.
 */
namespace RalnoVan.Commands.TypicalGenerator;

public enum TypicalKind
{
    CimientoCorrido
}
