/*
 * Options for view utilities: how to isolate elements, which quantity to measure, and which parts
 * of a view's state to handle.
 */
using System;

namespace MelmeBex.Commands.Utilidades
{
    public enum IsolateMode
    {
        SelectionTemporary = 0,
        SelectionPermanent = 1,
        CategoryTemporary = 2,
        HideSelection = 3,
        Reset = 4,
    }

    public enum MeasureMetric
    {
        Area = 0,
        Volume = 1,
        Length = 2,
        FaceArea = 3,
        Mass = 4,
    }

    /// <summary>
    /// Parts combine as bits; all seven together equal 127.
    /// </summary>
    [Flags]
    public enum ViewStateParts
    {
        None = 0,
        Zoom = 1,
        Crop = 2,
        SectionBox = 4,
        ViewProps = 8,
        ViewRange = 16,
        Categories = 32,
        Filters = 64,
    }
}
