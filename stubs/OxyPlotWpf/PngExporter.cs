// Stand-in for the OxyPlot WPF view (see README, 'Stand-ins'): only what the add-ins call.
using System.IO;

namespace OxyPlot.Wpf
{
    /// <summary>Draws the plot to PNG through the served OxyPlot.SkiaSharp exporter (the WPF one does not run here).</summary>
    public class PngExporter
    {
        /// <summary>Width and height of the image in pixels; Resolution in dots per inch.</summary>
        public int Width { get; set; }
        public int Height { get; set; }
        public double Resolution { get; set; } = 96;
        public void Export(IPlotModel model, Stream stream)
            => new OxyPlot.SkiaSharp.PngExporter { Width = Width, Height = Height, Dpi = (float)Resolution }.Export(model, stream);
    }
}
