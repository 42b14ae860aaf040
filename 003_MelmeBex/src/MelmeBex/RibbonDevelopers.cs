/*
 * Reflects the licence on the suite's tab: Revit does not remove panels once made, so the panels
 * of the tab are enabled while the service is active and disabled otherwise.
 */
using Autodesk.Revit.UI;

namespace MelmeBex
{
    internal static class RibbonDevelopers
    {
        internal static void AplicarPestanas(UIApplication uiApp)
        {
            foreach (RibbonPanel panel in uiApp.GetRibbonPanels("EvvilinGen"))
                panel.Enabled = App.IsServiceActive;
        }
    }
}
