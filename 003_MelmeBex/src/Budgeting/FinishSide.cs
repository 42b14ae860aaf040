/*
 * Faces of an element that take formwork, as flags: KindMapper picks them per element kind and
 * MarginValues.SumFlags adds the measured area of each flagged face.
 */
using System;

namespace Budgeting
{
    [Flags]
    public enum FinishSide
    {
        Ninguna = 0,
        Laterales = 1,
        Fondo = 2,
        Superior = 4,
    }
}
