/*
 * Editing tools that act on the current Revit selection: each method reads the selected ids from
 * the UIDocument, changes the model, and returns a tuple of a success flag, a Spanish summary and
 * three counts. Mirror and array put their result count in the third and fifth slots. Flip, align,
 * distribute and join use the fourth and fifth slots. Any exception is caught and turned into a
 * failed tuple carrying the exception message. These methods call Revit edit operations, so the
 * caller must already have an open transaction on the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using Autodesk.Revit.DB;

namespace MelmeBex.UI.Views;

public partial class ChatWindow : Window, IComponentConnector
{
	private ValueTuple<bool, string, int, int, int> MirrorElementsInternal(Document doc, Autodesk.Revit.UI.UIDocument uidoc)
	{
		try
		{
			List<ElementId> list = uidoc.Selection.GetElementIds().ToList();
			if (!list.Any())
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "Seleccione elementos para reflejar", item3: 0, item4: 0, item5: 0);
			}
			// These six values start at the opposite extremes so that the first bounding box seen
			// replaces them, building the union box of every selected element.
			double value = double.MaxValue;
			double value2 = double.MaxValue;
			double value3 = double.MaxValue;
			double value4 = double.MinValue;
			double value5 = double.MinValue;
			double value6 = double.MinValue;
			Dictionary<string, int> dictionary = new Dictionary<string, int>();
			foreach (ElementId item in list)
			{
				Element element = doc.GetElement(item);
				BoundingBoxXYZ boundingBoxXYZ = element?.get_BoundingBox(null);
				// Elements without a bounding box add nothing to the box but are still counted by
				// category below.
				if (boundingBoxXYZ != null)
				{
					value = Math.Min(value, boundingBoxXYZ.Min.X);
					value2 = Math.Min(value2, boundingBoxXYZ.Min.Y);
					value3 = Math.Min(value3, boundingBoxXYZ.Min.Z);
					value4 = Math.Max(value4, boundingBoxXYZ.Max.X);
					value5 = Math.Max(value5, boundingBoxXYZ.Max.Y);
					value6 = Math.Max(value6, boundingBoxXYZ.Max.Z);
				}
				string key = element?.Category?.Name ?? "Otros";
				if (!dictionary.ContainsKey(key))
				{
					dictionary[key] = 0;
				}
				dictionary[key]++;
			}
			// The minimum X stays at MaxValue only if no element had a bounding box, so there is
			// no center to mirror around.
			if (value == double.MaxValue)
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "No se pudo determinar la geometría de los elementos", item3: 0, item4: 0, item5: 0);
			}
			XYZ xYZ = new XYZ((value + value4) / 2.0, (value2 + value5) / 2.0, (value3 + value6) / 2.0);
			double num = value4 - value;
			double num2 = value5 - value2;
			// The plane's normal follows the wider horizontal extent, so the mirror line crosses
			// the group's long side. For a box 10 ft wide in X and 4 ft in Y, the normal is BasisX
			// and the copies are reflected across the YZ plane through the center. A tie also
			// picks X.
			XYZ normal = ((!(num >= num2)) ? XYZ.BasisY : XYZ.BasisX);
			Plane plane = Plane.CreateByNormalAndOrigin(normal, xYZ);
			// The final argument asks Revit to keep the originals and create mirrored copies; the
			// returned ids are those copies.
			ICollection<ElementId> collection = ElementTransformUtils.MirrorElements(doc, list, plane, true);
			// The selection is replaced with the new copies, so a following command acts on them.
			uidoc.Selection.SetElementIds(collection.ToList());
			string value7 = (normal.IsAlmostEqualTo(XYZ.BasisX) ? "YZ (vertical)" : "XZ (horizontal)");
			string value8 = string.Join(",", dictionary.Select<KeyValuePair<string, int>, string>((KeyValuePair<string, int> kv) => $"{kv.Value} {kv.Key}"));
			// Revit's internal length unit is the foot, so multiplying by 0.3048 shows the center
			// in meters.
			return new ValueTuple<bool, string, int, int, int>(item1: true, "Elementos reflejados exitosamente\n" + $"Originales: {list.Count} | Copiados: {collection.Count}\n" + "Plano de espejo: " + value7 + "\n" + $"Centro: ({xYZ.X * 0.3048:F2}m, {xYZ.Y * 0.3048:F2}m)\n" + "Tipos: " + value8, collection.Count, 0, collection.Count);
		}
		catch (Exception ex)
		{
			return new ValueTuple<bool, string, int, int, int>(item1: false, "Error al reflejar: " + ex.Message, item3: 0, item4: 0, item5: 0);
		}
	}

	private ValueTuple<bool, string, int, int, int> FlipElementsInternal(Document doc, Autodesk.Revit.UI.UIDocument uidoc)
	{
		try
		{
			List<ElementId> list = uidoc.Selection.GetElementIds().ToList();
			if (!list.Any())
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "Seleccione elementos para voltear", item3: 0, item4: 0, item5: 0);
			}
			int num = 0;
			foreach (ElementId item in list)
			{
				Element element = doc.GetElement(item);
				// A family instance gets a facing flip when it supports one, and a hand flip only
				// as a fallback. An instance that supports neither is skipped without being
				// counted.
				if (element is FamilyInstance familyInstance)
				{
					if (familyInstance.CanFlipFacing)
					{
						familyInstance.flipFacing();
						num++;
					}
					else if (familyInstance.CanFlipHand)
					{
						familyInstance.flipHand();
						num++;
					}
					continue;
				}
				// Walls are always flipped. Any other element type is left unchanged and is not
				// counted.
				if (element is Wall wall)
				{
					wall.Flip();
					num++;
				}
			}
			return new ValueTuple<bool, string, int, int, int>(item1: true, $"{num} elemento(s) volteado(s)", 0, num, num);
		}
		catch (Exception ex)
		{
			return new ValueTuple<bool, string, int, int, int>(item1: false, "Error: " + ex.Message, item3: 0, item4: 0, item5: 0);
		}
	}

	private ValueTuple<bool, string, int, int, int> ArrayElementsInternal(Document doc, Autodesk.Revit.UI.UIDocument uidoc, Dictionary<string, object> parameters)
	{
		try
		{
			List<ElementId> list = uidoc.Selection.GetElementIds().ToList();
			if (!list.Any())
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "Seleccione elementos para crear matriz", item3: 0, item4: 0, item5: 0);
			}
			int num = 5;
			// Lowercase keys are checked after the capitalized ones, so when both are present the
			// lowercase value wins. The count is clamped to between 2 and 100. A value that
			// Convert cannot parse throws, which lands in the catch.
			if (parameters.TryGetValue("Count", out var value) && value != null)
			{
				num = Math.Max(2, Math.Min(100, Convert.ToInt32(value)));
			}
			if (parameters.TryGetValue("count", out var value2) && value2 != null)
			{
				num = Math.Max(2, Math.Min(100, Convert.ToInt32(value2)));
			}
			double value3 = 1.0;
			if (parameters.TryGetValue("Spacing", out var value4) && value4 != null)
			{
				value3 = Convert.ToDouble(value4, System.Globalization.CultureInfo.InvariantCulture);
			}
			if (parameters.TryGetValue("spacing", out var value5) && value5 != null)
			{
				value3 = Convert.ToDouble(value5, System.Globalization.CultureInfo.InvariantCulture);
			}
			// An unrecognized direction string still falls to the X axis in the switch, but the
			// raw text is what the summary prints.
			string text = "X";
			if (parameters.TryGetValue("Direction", out var value6) && value6 != null)
			{
				text = value6.ToString().ToUpper();
			}
			if (parameters.TryGetValue("direction", out var value7) && value7 != null)
			{
				text = value7.ToString().ToUpper();
			}
			int num2 = 1;
			// Row spacing defaults to the column spacing. It is copied before the meter-to-foot
			// conversion below, so both values are converted exactly once.
			double num3 = value3;
			if (parameters.TryGetValue("rows", out var value8) && value8 != null)
			{
				num2 = Math.Max(1, Math.Min(50, Convert.ToInt32(value8)));
			}
			if (parameters.TryGetValue("rowSpacing", out var value9) && value9 != null)
			{
				num3 = Convert.ToDouble(value9, System.Globalization.CultureInfo.InvariantCulture);
			}
			// Spacings arrive in meters and are turned into feet for the Revit API. A negative
			// spacing reverses the direction of the copies.
			value3 /= 0.3048;
			num3 /= 0.3048;
			XYZ xYZ;
			switch (text)
			{
			default:
				xYZ = XYZ.BasisX;
				break;
			case "Y":
				xYZ = XYZ.BasisY;
				break;
			case "Z":
				xYZ = XYZ.BasisZ;
				break;
			}
			XYZ xYZ2 = xYZ;
			// Rows run perpendicular to the main direction: along Y for X or Z, and along X for Y.
			XYZ xYZ3 = ((text == "Y") ? XYZ.BasisX : XYZ.BasisY);
			List<ElementId> list2 = new List<ElementId>();
			for (int i = 0; i < num2; i++)
			{
				// The first row starts at column 1 because column 0 of that row is the original
				// selection itself. Later rows start at 0. With count 3 and rows 2, row 0 makes
				// copies at columns 1 and 2 and row 1 at columns 0 to 2, giving five copy
				// operations of the whole selection.
				int num4 = ((i == 0) ? 1 : 0);
				for (int j = num4; j < num; j++)
				{
					// Each copy is offset by its column times the spacing along the main axis plus
					// its row times the row spacing along the cross axis.
					XYZ translation = xYZ2 * value3 * j + xYZ3 * num3 * i;
					ICollection<ElementId> collection = ElementTransformUtils.CopyElements(doc, list, translation);
					list2.AddRange(collection);
				}
			}
			uidoc.Selection.SetElementIds(list2);
			string text2 = ((num2 > 1) ? $"2D ({num}x{num2})" : $"lineal ({num})");
			string text3 = ((num2 > 1) ? $"Espaciado: {value3 * 0.3048:F2}m x {num3 * 0.3048:F2}m" : $"Espaciado: {value3 * 0.3048:F2}m");
			return new ValueTuple<bool, string, int, int, int>(item1: true, "Matriz creada exitosamente\nTipo: " + text2 + " en dirección " + text + "\n" + $"Elementos originales: {list.Count}\n" + $"Elementos creados: {list2.Count}\n" + text3, list2.Count, 0, list2.Count);
		}
		catch (Exception ex)
		{
			return new ValueTuple<bool, string, int, int, int>(item1: false, "Error al crear matriz: " + ex.Message, item3: 0, item4: 0, item5: 0);
		}
	}

	private ValueTuple<bool, string, int, int, int> AlignElementsInternal(Document doc, Autodesk.Revit.UI.UIDocument uidoc)
	{
		try
		{
			List<ElementId> list = uidoc.Selection.GetElementIds().ToList();
			if (list.Count < 2)
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "Seleccione al menos 2 elementos para alinear", item3: 0, item4: 0, item5: 0);
			}
			// The center of each element is the midpoint of its bounding box. Elements without a
			// box are dropped here, and the summary counts only the elements that remain.
			List<(ElementId ElementId, XYZ GeomCenter, BoundingBoxXYZ BoundingBox)> list2 = new List<(ElementId ElementId, XYZ GeomCenter, BoundingBoxXYZ BoundingBox)>();
			foreach (ElementId item in list)
			{
				BoundingBoxXYZ boundingBoxXYZ = doc.GetElement(item)?.get_BoundingBox(null);
				if (boundingBoxXYZ != null)
				{
					XYZ value = new XYZ((boundingBoxXYZ.Min.X + boundingBoxXYZ.Max.X) / 2.0, (boundingBoxXYZ.Min.Y + boundingBoxXYZ.Max.Y) / 2.0, (boundingBoxXYZ.Min.Z + boundingBoxXYZ.Max.Z) / 2.0);
					list2.Add((item, value, boundingBoxXYZ));
				}
			}
			if (list2.Count < 2)
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "No se pudieron obtener posiciones de los elementos", item3: 0, item4: 0, item5: 0);
			}
			(ElementId, XYZ, BoundingBoxXYZ) tuple = list2.First();
			double num = list2.Max(e => e.GeomCenter.X) - list2.Min(e => e.GeomCenter.X);
			double num2 = list2.Max(e => e.GeomCenter.Y) - list2.Min(e => e.GeomCenter.Y);
			int num3 = 0;
			string text;
			// The axis with the smaller spread of centers is chosen, so elements roughly in a
			// column along Y are lined up in X. A tie picks X.
			if (num <= num2)
			{
				text = "X";
				foreach (var item2 in list2.Skip(1))
				{
					double num4 = tuple.Item2.X - item2.Item2.X;
					// Offsets under 0.001 ft are treated as already aligned and are neither moved
					// nor counted.
					if (Math.Abs(num4) > 0.001)
					{
						ElementTransformUtils.MoveElement(doc, item2.Item1, new XYZ(num4, 0.0, 0.0));
						num3++;
					}
				}
			}
			else
			{
				text = "Y";
				foreach (var item3 in list2.Skip(1))
				{
					double num5 = tuple.Item2.Y - item3.Item2.Y;
					if (Math.Abs(num5) > 0.001)
					{
						ElementTransformUtils.MoveElement(doc, item3.Item1, new XYZ(0.0, num5, 0.0));
						num3++;
					}
				}
			}
			// The summary names the reference by category, then by element name, and finally by a
			// fixed label.
			Element element = doc.GetElement(tuple.Item1);
			string text2 = element?.Category?.Name;
			if (text2 == null)
			{
				text2 = element?.Name;
				if (text2 == null)
				{
					text2 = "elemento de referencia";
				}
			}
			string arg = text2;
			return new ValueTuple<bool, string, int, int, int>(item1: true, "Elementos alineados exitosamente\nReferencia: " + arg + "\nEje de alineación: " + text + "\n" + $"Elementos alineados: {num3} de {list2.Count - 1}", 0, num3, num3);
		}
		catch (Exception ex)
		{
			return new ValueTuple<bool, string, int, int, int>(item1: false, "Error al alinear: " + ex.Message, item3: 0, item4: 0, item5: 0);
		}
	}

	private ValueTuple<bool, string, int, int, int> DistributeElementsInternal(Document doc, Autodesk.Revit.UI.UIDocument uidoc)
	{
		try
		{
			List<ElementId> list = uidoc.Selection.GetElementIds().ToList();
			if (list.Count < 3)
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "Seleccione al menos 3 elementos para distribuir equidistantemente", item3: 0, item4: 0, item5: 0);
			}
			List<(ElementId ElementId, XYZ Center)> list2 = new List<(ElementId ElementId, XYZ Center)>();
			foreach (ElementId item in list)
			{
				BoundingBoxXYZ boundingBoxXYZ = doc.GetElement(item)?.get_BoundingBox(null);
				if (boundingBoxXYZ != null)
				{
					XYZ value = new XYZ((boundingBoxXYZ.Min.X + boundingBoxXYZ.Max.X) / 2.0, (boundingBoxXYZ.Min.Y + boundingBoxXYZ.Max.Y) / 2.0, (boundingBoxXYZ.Min.Z + boundingBoxXYZ.Max.Z) / 2.0);
					list2.Add((item, value));
				}
			}
			if (list2.Count < 3)
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "No se pudieron obtener posiciones de los elementos", item3: 0, item4: 0, item5: 0);
			}
			double num = list2.Max(e => e.Center.X) - list2.Min(e => e.Center.X);
			double num2 = list2.Max(e => e.Center.Y) - list2.Min(e => e.Center.Y);
			// The spread that is larger or equal decides the axis, the opposite of the rule used
			// for alignment. Elements are then sorted along that axis.
			bool flag = num >= num2;
			string arg = (flag ? "X" : "Y");
			list2 = (flag ? list2.OrderBy(e => e.Center.X).ToList() : list2.OrderBy(e => e.Center.Y).ToList());
			double num3 = (flag ? list2.First().Center.X : list2.First().Center.Y);
			double num4 = (flag ? list2.Last().Center.X : list2.Last().Center.Y);
			// The first and last elements stay where they are, and the interior ones are placed at
			// equal steps between them. For centers at 0, 1, 7 and 10 the step is 10/3. The
			// element at 1 moves by about +2.33 and the one at 7 moves by about −0.33.
			double num5 = (num4 - num3) / (double)(list2.Count - 1);
			int num6 = 0;
			for (int i = 1; i < list2.Count - 1; i++)
			{
				double num7 = num3 + num5 * (double)i;
				double num8 = (flag ? list2[i].Center.X : list2[i].Center.Y);
				double num9 = num7 - num8;
				if (Math.Abs(num9) > 0.001)
				{
					// Only the chosen axis changes, so positions on the other axis and in height
					// are kept.
					XYZ translation = (flag ? new XYZ(num9, 0.0, 0.0) : new XYZ(0.0, num9, 0.0));
					ElementTransformUtils.MoveElement(doc, list2[i].ElementId, translation);
					num6++;
				}
			}
			return new ValueTuple<bool, string, int, int, int>(item1: true, "Elementos distribuidos equidistantemente\nEje de distribución: " + arg + "\n" + $"Espaciado resultante: {num5 * 0.3048:F2}m\n" + $"Distancia total: {(num4 - num3) * 0.3048:F2}m\n" + $"Elementos movidos: {num6} de {list2.Count - 2}", 0, num6, num6);
		}
		catch (Exception ex)
		{
			return new ValueTuple<bool, string, int, int, int>(item1: false, "Error: " + ex.Message, item3: 0, item4: 0, item5: 0);
		}
	}

	private ValueTuple<bool, string, int, int, int> JoinGeometryInternal(Document doc, Autodesk.Revit.UI.UIDocument uidoc)
	{
		try
		{
			List<ElementId> list = uidoc.Selection.GetElementIds().ToList();
			if (list.Count < 2)
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "Seleccione al menos 2 elementos para unir geometría", item3: 0, item4: 0, item5: 0);
			}
			int num = 0;
			// Every other selected element is joined to the first selected one; the others are not
			// joined to each other.
			Element element = doc.GetElement(list.First());
			foreach (ElementId item in list.Skip(1))
			{
				Element element2 = doc.GetElement(item);
				// Pairs that are already joined are skipped and do not count toward the number of
				// new joins.
				if (JoinGeometryUtils.AreElementsJoined(doc, element, element2))
				{
					continue;
				}
				// A join that fails is logged and skipped, so one bad pair does not stop the rest.
				// The method still reports success with the number of joins that worked.
				try
				{
					JoinGeometryUtils.JoinGeometry(doc, element, element2);
					num++;
				}
				catch (Exception ex)
				{
					global::Diagnostics2.ErrorLogger.LogException("Chat", "ChatView.Commands.JoinGeometryInternal", ex);
				}
			}
			return new ValueTuple<bool, string, int, int, int>(item1: true, $"{num} unión(es) de geometría creada(s)", 0, num, num);
		}
		catch (Exception ex2)
		{
			return new ValueTuple<bool, string, int, int, int>(item1: false, "Error: " + ex2.Message, item3: 0, item4: 0, item5: 0);
		}
	}
}
