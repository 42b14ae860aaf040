/*
 * Plain data holders with no behaviour: ProgressReport carries a message with a Current-of-Total
 * count, and ViewportSheet fixes a RasterGrid, its source names and a fill count at construction.
 */
using System.Collections.Generic;
using App.Resources;
using Finishes;

namespace Budgeting;

public sealed class ProgressReport
{
    public string Message { get; set; } = StringTable.DecodedString195();
    public int Current { get; set; }
    public int Total { get; set; }
}

public sealed class ViewportSheet
{
    public ViewportSheet(RasterGrid ventana, IReadOnlyCollection<string> fuentes, int rellenos)
    {
        Ventana = ventana;
        Fuentes = fuentes;
        Rellenos = rellenos;
    }

    public RasterGrid Ventana { get; }
    public IReadOnlyCollection<string> Fuentes { get; }
    public int Rellenos { get; }
}
