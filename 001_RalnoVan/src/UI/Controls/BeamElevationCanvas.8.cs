using System.Windows;

namespace RalnoVan.UI.Controls
{
    /// <summary>
    /// Canvas de alzado (vista longitudinal) de una viga.
    /// </summary>
    public sealed partial class BeamElevationCanvas : FrameworkElement
    {
    }
}
