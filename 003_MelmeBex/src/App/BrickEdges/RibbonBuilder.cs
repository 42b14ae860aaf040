/*
 * Creates the add-in's panels on a toolbar tab, then sets display flags on them by reflection over
 * a loaded toolbar assembly. RegisterRibbons records, per tab, the titles of the panels it built
 * and tries to apply the flags at once. If the toolbar objects are not reachable yet, it
 * subscribes OnIdling, which retries until no tab is pending and then unsubscribes. All state is
 * static and shared between calls.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using App.Resources;
using Diagnostics2;

namespace App.BrickEdges
{
    internal static class RibbonBuilder
    {
        /// <summary>
        /// Maps a tab name to the titles of panels built on it; the entry is removed once those
        /// panels have received their flags.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> Pendientes = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// True while OnIdling is subscribed, so later registrations do not subscribe it twice.
        /// </summary>
        private static bool _esperando;
        /// <summary>
        /// Module name used for logging from TryApplyPending, which the idle handler calls without
        /// one; the latest registration wins.
        /// </summary>
        private static string _modulo = string.Empty;
        public static void RegisterRibbons(UIControlledApplication application, string tabName, IEnumerable<RibbonPanelSpec> paneles, string modulo)
        {
            _modulo = modulo;
            var creados = new HashSet<string>();
            foreach (RibbonPanelSpec panel in paneles)
            {
                try
                {
                    RibbonPanel ribbonPanel = application.CreateRibbonPanel(tabName, panel.Titulo);
                    foreach (RibbonItemSpec[] columna in panel.Columnas)
                        AddColumn(ribbonPanel, columna);
                    creados.Add(panel.Titulo);
                }
                catch (Exception ex)
                {
                    // A failed panel is logged and left out of the set, so it never gets flags.
                    ErrorLogger.LogException(modulo, StringTable.DecodedString178(), string.Concat(StringTable.DecodedString179(), panel.Titulo, StringTable.DecodedString180(), ex.Message), ex);
                }
            }
            Pendientes[tabName] = creados;
            if (TryApplyPending() || _esperando)
                return;
            _esperando = true;
            application.Idling += OnIdling;
        }
        private static void AddColumn(RibbonPanel ribbonPanel, RibbonItemSpec[] columna)
        {
            // One spec is added alone; two or three are stacked, and specs past the third are
            // dropped, so a column of four stacks the first three.
            if (columna.Length == 1)
            {
                columna[0].PopulatePulldown(ribbonPanel.AddItem(columna[0].CreateItemData()));
                return;
            }
            List<RibbonItemData> list = columna.Take(3).Select(x => x.CreateItemData()).ToList();
            IList<RibbonItem> items = list.Count == 2
                ? ribbonPanel.AddStackedItems(list[0], list[1])
                : ribbonPanel.AddStackedItems(list[0], list[1], list[2]);
            for (int i = 0; i < items.Count && i < list.Count; i++)
                columna[i].PopulatePulldown(items[i]);
        }
        private static void OnIdling(object? sender, IdlingEventArgs e)
        {
            if (!TryApplyPending())
                return;
            _esperando = false;
            if (sender is UIApplication uiApp)
                uiApp.Idling -= OnIdling;
        }
        private static bool TryApplyPending()
        {
            try
            {
                // Returns false, which keeps the retry going, while the named assembly, type,
                // static instance or tab list is not available.
                object? manager = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(x => x.GetName().Name == StringTable.GetCachedString4177())
                    ?.GetType(StringTable.DecodedString181())
                    ?.GetProperty(StringTable.DecodedString182(), BindingFlags.Static | BindingFlags.Public)
                    ?.GetValue(null);
                IEnumerable? tabs = manager?.GetType().GetProperty(StringTable.DecodedString183())?.GetValue(manager) as IEnumerable;
                if (tabs == null)
                    return false;
                foreach (object tab in tabs)
                {
                    Type type = tab.GetType();
                    string? id = type.GetProperty(StringTable.DecodedString184())?.GetValue(tab) as string;
                    string? titulo = type.GetProperty(StringTable.DecodedString185())?.GetValue(tab) as string;
                    string? key = Pendientes.Keys.FirstOrDefault(k => k == id || k == titulo);
                    if (key == null)
                        continue;
                    if (!(type.GetProperty(StringTable.DecodedString186())?.GetValue(tab) is IEnumerable panels))
                        continue;
                    foreach (object panel in panels)
                        ApplyPanelFlags(panel, Pendientes[key]);
                    Pendientes.Remove(key);
                }
                // A pending tab matches by its id or its title; this returns true only once no tab
                // is left waiting.
                return Pendientes.Count == 0;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(_modulo, StringTable.DecodedString187(), ex);
                // A reflection failure is logged and counted as done, which ends the retrying with
                // the remaining entries unapplied.
                return true;
            }
        }
        private static void ApplyPanelFlags(object panel, HashSet<string> titulos)
        {
            object? source = panel.GetType().GetProperty(StringTable.DecodedString188())?.GetValue(panel);
            string? titulo = source?.GetType().GetProperty(StringTable.DecodedString185())?.GetValue(source) as string;
            if (titulo == null || !titulos.Contains(titulo))
                return;
            PropertyInfo? property = panel.GetType().GetProperty(StringTable.DecodedString189());
            if (property == null || !property.PropertyType.IsEnum)
                return;
            Type enumType = property.PropertyType;
            // ORs two named enum members into the current value: a current value of 1 with members
            // 2 and 4 gives 7, and repeating this changes nothing.
            long value = Convert.ToInt64(property.GetValue(panel))
                | Convert.ToInt64(Enum.Parse(enumType, StringTable.DecodedString190()))
                | Convert.ToInt64(Enum.Parse(enumType, StringTable.DecodedString191()));
            property.SetValue(panel, Enum.ToObject(enumType, value));
        }
    }
}
