// Stand-in for the OxyPlot WPF view (see README, 'Stand-ins'): only what the add-ins call.
using System.IO;

namespace OxyPlot.Wpf
{
    /// <summary>Rendering a plot to PNG is the real library's work: this one writes nothing.</summary>
    public class PngExporter
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public double Resolution { get; set; } = 96;
        public void Export(IPlotModel model, Stream stream) { }
    }
}
