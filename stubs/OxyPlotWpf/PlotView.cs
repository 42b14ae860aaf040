// Stand-in for the OxyPlot WPF view (see README, 'Stand-ins'): only what the add-ins call.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    /// <summary>Holds the plot model to show; drawing it is the real control's work.</summary>
    public class PlotView : Control
    {
        public PlotModel Model { get; set; }
    }
}
