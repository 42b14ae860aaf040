/*
 * Places ribbon columns on a panel. A single source becomes a plain item, and two or three sources
 * become a stacked group. Each created item is handed back to the source at the same position so
 * it can fill its pulldown. The idling handler keeps returning until the wiring check passes and
 * then detaches itself.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using App.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CompletenessCheck
{
	static partial class RibbonPanelBuilder
	{
		static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> Pendientes
			= new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>();
		static string _modulo = string.Empty;

		/// <summary>
		/// Creates the tab (an existing tab is reused) and one panel per table, whose columns are
		/// placed in order. The module key names the pending wiring that the idling handler waits
		/// for.
		/// </summary>
		internal static void Build(UIControlledApplication app, string tabName, System.Collections.Generic.IEnumerable<ReportTable> paneles, string modulo)
		{
			_modulo = modulo ?? string.Empty;
			try { app.CreateRibbonTab(tabName); }
			catch (Autodesk.Revit.Exceptions.ArgumentException) { /* la pestaña ya existe */ }
			foreach (var tabla in paneles)
			{
				var panel = app.CreateRibbonPanel(tabName, tabla.Titulo);
				foreach (var columna in tabla.Columnas) AddColumn(panel, columna);
			}
			if (!IsWiringReady() && !_esperando)
			{
				_esperando = true;
				app.Idling += OnIdling;
			}
		}

		/// <summary>True when nothing is pending for the module being built.</summary>
		private static bool IsWiringReady() =>
			!Pendientes.TryGetValue(_modulo, out var pendientes) || pendientes.Count == 0;

		static void AddColumn(Autodesk.Revit.UI.RibbonPanel panel, RibbonItemSource[] columna)
		{
			if (columna.Length == 1)
			{
				columna[0].ApplyTo(panel.AddItem(columna[0].CreateRibbonItemData()));
				return;
			}
			// A column must hold at least one source, which ReportTable guarantees. Only the first
			// three sources are used, so a fourth or later source never reaches the panel.
			var datos = columna.Take(3).Select(c => c.CreateRibbonItemData()).ToList();
			System.Collections.Generic.IList<Autodesk.Revit.UI.RibbonItem> items = datos.Count == 2
				? panel.AddStackedItems(datos[0], datos[1])
				: panel.AddStackedItems(datos[0], datos[1], datos[2]);
			// Both counts bound the loop, so each created item is paired only with the source that
			// produced its data.
			for (int i = 0; i < items.Count && i < datos.Count; i++)
				columna[i].ApplyTo(items[i]);
		}

		static bool _esperando;
		/// <summary>
		/// Stays subscribed and does nothing until IsWiringReady returns true. Unsubscribing works
		/// only when the sender is a UIApplication.
		/// </summary>
		private static void OnIdling(object? sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
		{
			if (!IsWiringReady()) return;
			_esperando = false;
			if (sender is Autodesk.Revit.UI.UIApplication ua) ua.Idling -= OnIdling;
		}

		/// <summary>
		/// Works entirely by reflection on properties whose names come from the table. When the
		/// name of the method object on args is in target, two named members of the args' enum
		/// property are ORed into its current value and the result is written back. The method
		/// returns early and changes nothing if any property is missing, the name is not listed or
		/// the property is not an enum.
		/// </summary>
		private static void MarkCallingConventions(object args, System.Collections.Generic.HashSet<string> target)
		{
			var method = args.GetType().GetProperty(StringTable.GetString43())?.GetValue(args);
			var name = method?.GetType().GetProperty(StringTable.GetString40())?.GetValue(method) as string;
			if (name == null || !target.Contains(name)) return;
			var prop = args.GetType().GetProperty(StringTable.GetString44());
			if (!(prop != null && prop.PropertyType.IsEnum)) return;
			var enumType = prop.PropertyType;
			long value = Convert.ToInt64(prop.GetValue(args))
			           | Convert.ToInt64(System.Enum.Parse(enumType, StringTable.GetString45()))
			           | Convert.ToInt64(System.Enum.Parse(enumType, StringTable.GetString46()));
			prop.SetValue(args, System.Enum.ToObject(enumType, value));
		}
	}
}
