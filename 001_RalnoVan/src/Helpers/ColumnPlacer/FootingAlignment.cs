/*
 * Works out how far a resized footing must move on one plan axis so that the chosen side, or its
 * centre, stays where it was. FootingAnchor pairs one anchor for X with one for Y; Centered keeps
 * both centres.
 */
namespace RalnoVan.Helpers.ColumnPlacer
{
    #region Resultado
    /// <summary>Anclaje de una zapata en cada eje al redimensionarla.</summary>
    public readonly struct FootingAnchor
    {
        public ResizeAnchor X { get; }
        public ResizeAnchor Y { get; }

        public static readonly FootingAnchor Centered = new FootingAnchor(ResizeAnchor.Center, ResizeAnchor.Center);

        public FootingAnchor(ResizeAnchor x, ResizeAnchor y) { X = x; Y = y; }
    }

    /// <summary>Desplazamiento de una zapata redimensionada según su anclaje.</summary>
    public static class FootingAlignment
    {
        /// <summary>
        /// Desplazamiento a aplicar al intervalo [newMin, newMax] (ya dimensionado) a lo
        /// largo de un eje, según el anclaje. Y hacia arriba, como la planta de Revit.
        /// </summary>
        public static double Offset(ResizeAnchor anchor, double oldMin, double oldMax, double newMin, double newMax)
        {
            // Example: old [0,2], new [0,3]. KeepMin gives 0 and keeps the left side; KeepMax
            // gives -1, so the result is [-1,2]; centred gives 1 - 1.5 = -0.5, so the result is
            // [-0.5,2.5], still centred on 1. Any other anchor value takes the centred branch.
            return anchor switch
            {
                ResizeAnchor.KeepMin => oldMin - newMin,
                ResizeAnchor.KeepMax => oldMax - newMax,
                _ => (oldMin + oldMax) / 2.0 - (newMin + newMax) / 2.0,
            };
        }
    }
    #endregion
}
