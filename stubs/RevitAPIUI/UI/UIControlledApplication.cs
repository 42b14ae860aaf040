// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// The host as an add-in sees it at startup. The stand-in records the tabs and panels made,
    /// so a host example can list them.
    /// </summary>
    public class UIControlledApplication
    {
        /// <summary>Tab that panels made without a tab name go to.</summary>
        public const string AddInsTab = "Add-Ins";

        private readonly List<string> _tabs = new List<string>();
        private readonly Dictionary<string, List<RibbonPanel>> _panels = new Dictionary<string, List<RibbonPanel>>();

        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public Autodesk.Revit.DB.AddInId ActiveAddInId { get; set; } = new Autodesk.Revit.DB.AddInId(Guid.Empty);
        public event EventHandler<IdlingEventArgs> Idling;

        /// <summary>Stand-in: the tabs made so far, in order (Add-Ins first when it holds panels).</summary>
        public IList<string> CreatedTabs => _tabs.AsReadOnly();

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(tabName));
            if (_tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Tab already exists: " + tabName);
            _tabs.Add(tabName);
            _panels[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel(AddInsTab, panelName);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (tabName == AddInsTab && !_panels.ContainsKey(AddInsTab)) { _tabs.Insert(0, AddInsTab); _panels[AddInsTab] = new List<RibbonPanel>(); }
            if (!_panels.TryGetValue(tabName, out var list)) throw new Autodesk.Revit.Exceptions.ArgumentException("No such tab: " + tabName);
            if (list.Exists(p => p.Name == panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Panel already exists: " + panelName);
            var panel = new RibbonPanel(panelName);
            list.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels() => GetRibbonPanels(AddInsTab);

        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            _panels.TryGetValue(tabName, out var list) ? new List<RibbonPanel>(list) : new List<RibbonPanel>();
    }
}
