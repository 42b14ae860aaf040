/*
 * How a document tab is coloured: filled, or with a thin, medium or thick border.
 */
namespace Finishes
{
    public enum BorderStyle { Relleno, BordeFino, BordeMedio, BordeGrueso }
}
