/*
 * How a ribbon tab is coloured: filled, or outlined with a thin, medium or thick border
 * (ToBorderWidth gives 1, 2 and 3). StyleStore saves the choice by name.
 */
namespace Finishes
{
    public enum BorderStyle
    {
        Relleno,
        BordeFino,
        BordeMedio,
        BordeGrueso
    }
}
