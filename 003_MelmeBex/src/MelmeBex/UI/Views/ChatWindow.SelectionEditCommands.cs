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
			List<ElementId> selectedIds = uidoc.Selection.GetElementIds().ToList();
			if (!selectedIds.Any())
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "Seleccione elementos para reflejar", item3: 0, item4: 0, item5: 0);
			}
			// These six values start at the opposite extremes so that the first bounding box seen
			// replaces them, building the union box of every selected element.
			double minX = double.MaxValue;
			double minY = double.MaxValue;
			double minZ = double.MaxValue;
			double maxX = double.MinValue;
			double maxY = double.MinValue;
			double maxZ = double.MinValue;
			Dictionary<string, int> countByCategory = new Dictionary<string, int>();
			foreach (ElementId id in selectedIds)
			{
				Element element = doc.GetElement(id);
				BoundingBoxXYZ boundingBoxXYZ = element?.get_BoundingBox(null);
				// Elements without a bounding box add nothing to the box but are still counted by
				// category below.
				if (boundingBoxXYZ != null)
				{
					minX = Math.Min(minX, boundingBoxXYZ.Min.X);
					minY = Math.Min(minY, boundingBoxXYZ.Min.Y);
					minZ = Math.Min(minZ, boundingBoxXYZ.Min.Z);
					maxX = Math.Max(maxX, boundingBoxXYZ.Max.X);
					maxY = Math.Max(maxY, boundingBoxXYZ.Max.Y);
					maxZ = Math.Max(maxZ, boundingBoxXYZ.Max.Z);
				}
				string key = element?.Category?.Name ?? "Otros";
				if (!countByCategory.ContainsKey(key))
				{
					countByCategory[key] = 0;
				}
				countByCategory[key]++;
			}
			// The minimum X stays at MaxValue only if no element had a bounding box, so there is
			// no center to mirror around.
			if (minX == double.MaxValue)
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "No se pudo determinar la geometría de los elementos", item3: 0, item4: 0, item5: 0);
			}
			XYZ center = new XYZ((minX + maxX) / 2.0, (minY + maxY) / 2.0, (minZ + maxZ) / 2.0);
			double widthX = maxX - minX;
			double widthY = maxY - minY;
			// The plane's normal follows the wider horizontal extent, so the mirror line crosses
			// the group's long side. For a box 10 ft wide in X and 4 ft in Y, the normal is BasisX
			// and the copies are reflected across the YZ plane through the center. A tie also
			// picks X.
			XYZ normal = ((!(widthX >= widthY)) ? XYZ.BasisY : XYZ.BasisX);
			Plane plane = Plane.CreateByNormalAndOrigin(normal, center);
			// The final argument asks Revit to keep the originals and create mirrored copies; the
			// returned ids are those copies.
			ICollection<ElementId> copies = ElementTransformUtils.MirrorElements(doc, selectedIds, plane, true);
			// The selection is replaced with the new copies, so a following command acts on them.
			uidoc.Selection.SetElementIds(copies.ToList());
			string planeName = (normal.IsAlmostEqualTo(XYZ.BasisX) ? "YZ (vertical)" : "XZ (horizontal)");
			string categorySummary = string.Join(",", countByCategory.Select<KeyValuePair<string, int>, string>((KeyValuePair<string, int> kv) => $"{kv.Value} {kv.Key}"));
			// Revit's internal length unit is the foot, so multiplying by 0.3048 shows the center
			// in meters.
			return new ValueTuple<bool, string, int, int, int>(item1: true, "Elementos reflejados exitosamente\n" + $"Originales: {selectedIds.Count} | Copiados: {copies.Count}\n" + "Plano de espejo: " + planeName + "\n" + $"Centro: ({center.X * 0.3048:F2}m, {center.Y * 0.3048:F2}m)\n" + "Tipos: " + categorySummary, copies.Count, 0, copies.Count);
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
			List<ElementId> selectedIds = uidoc.Selection.GetElementIds().ToList();
			if (!selectedIds.Any())
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "Seleccione elementos para voltear", item3: 0, item4: 0, item5: 0);
			}
			int flippedCount = 0;
			foreach (ElementId id in selectedIds)
			{
				Element element = doc.GetElement(id);
				// A family instance gets a facing flip when it supports one, and a hand flip only
				// as a fallback. An instance that supports neither is skipped without being
				// counted.
				if (element is FamilyInstance familyInstance)
				{
					if (familyInstance.CanFlipFacing)
					{
						familyInstance.flipFacing();
						flippedCount++;
					}
					else if (familyInstance.CanFlipHand)
					{
						familyInstance.flipHand();
						flippedCount++;
					}
					continue;
				}
				// Walls are always flipped. Any other element type is left unchanged and is not
				// counted.
				if (element is Wall wall)
				{
					wall.Flip();
					flippedCount++;
				}
			}
			return new ValueTuple<bool, string, int, int, int>(item1: true, $"{flippedCount} elemento(s) volteado(s)", 0, flippedCount, flippedCount);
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
			List<ElementId> selectedIds = uidoc.Selection.GetElementIds().ToList();
			if (!selectedIds.Any())
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "Seleccione elementos para crear matriz", item3: 0, item4: 0, item5: 0);
			}
			int count = 5;
			// Lowercase keys are checked after the capitalized ones, so when both are present the
			// lowercase value wins. The count is clamped to between 2 and 100. A value that
			// Convert cannot parse throws, which lands in the catch.
			if (parameters.TryGetValue("Count", out var countValue) && countValue != null)
			{
				count = Math.Max(2, Math.Min(100, Convert.ToInt32(countValue)));
			}
			if (parameters.TryGetValue("count", out var countValueLower) && countValueLower != null)
			{
				count = Math.Max(2, Math.Min(100, Convert.ToInt32(countValueLower)));
			}
			double spacing = 1.0;
			if (parameters.TryGetValue("Spacing", out var spacingValue) && spacingValue != null)
			{
				spacing = Convert.ToDouble(spacingValue, System.Globalization.CultureInfo.InvariantCulture);
			}
			if (parameters.TryGetValue("spacing", out var spacingValueLower) && spacingValueLower != null)
			{
				spacing = Convert.ToDouble(spacingValueLower, System.Globalization.CultureInfo.InvariantCulture);
			}
			// An unrecognized direction string still falls to the X axis in the switch, but the
			// raw text is what the summary prints.
			string direction = "X";
			if (parameters.TryGetValue("Direction", out var directionValue) && directionValue != null)
			{
				direction = directionValue.ToString().ToUpper();
			}
			if (parameters.TryGetValue("direction", out var directionValueLower) && directionValueLower != null)
			{
				direction = directionValueLower.ToString().ToUpper();
			}
			int rows = 1;
			// Row spacing defaults to the column spacing. It is copied before the meter-to-foot
			// conversion below, so both values are converted exactly once.
			double rowSpacing = spacing;
			if (parameters.TryGetValue("rows", out var rowsValue) && rowsValue != null)
			{
				rows = Math.Max(1, Math.Min(50, Convert.ToInt32(rowsValue)));
			}
			if (parameters.TryGetValue("rowSpacing", out var rowSpacingValue) && rowSpacingValue != null)
			{
				rowSpacing = Convert.ToDouble(rowSpacingValue, System.Globalization.CultureInfo.InvariantCulture);
			}
			// Spacings arrive in meters and are turned into feet for the Revit API. A negative
			// spacing reverses the direction of the copies.
			spacing /= 0.3048;
			rowSpacing /= 0.3048;
			XYZ axis;
			switch (direction)
			{
			default:
				axis = XYZ.BasisX;
				break;
			case "Y":
				axis = XYZ.BasisY;
				break;
			case "Z":
				axis = XYZ.BasisZ;
				break;
			}
			// Rows run perpendicular to the main direction: along Y for X or Z, and along X for Y.
			XYZ rowAxis = ((direction == "Y") ? XYZ.BasisX : XYZ.BasisY);
			List<ElementId> createdIds = new List<ElementId>();
			for (int i = 0; i < rows; i++)
			{
				// The first row starts at column 1 because column 0 of that row is the original
				// selection itself. Later rows start at 0. With count 3 and rows 2, row 0 makes
				// copies at columns 1 and 2 and row 1 at columns 0 to 2, giving five copy
				// operations of the whole selection.
				int firstColumn = ((i == 0) ? 1 : 0);
				for (int j = firstColumn; j < count; j++)
				{
					// Each copy is offset by its column times the spacing along the main axis plus
					// its row times the row spacing along the cross axis.
					XYZ translation = axis * spacing * j + rowAxis * rowSpacing * i;
					ICollection<ElementId> copies = ElementTransformUtils.CopyElements(doc, selectedIds, translation);
					createdIds.AddRange(copies);
				}
			}
			uidoc.Selection.SetElementIds(createdIds);
			string arrayKind = ((rows > 1) ? $"2D ({count}x{rows})" : $"lineal ({count})");
			string spacingText = ((rows > 1) ? $"Espaciado: {spacing * 0.3048:F2}m x {rowSpacing * 0.3048:F2}m" : $"Espaciado: {spacing * 0.3048:F2}m");
			return new ValueTuple<bool, string, int, int, int>(item1: true, "Matriz creada exitosamente\nTipo: " + arrayKind + " en dirección " + direction + "\n" + $"Elementos originales: {selectedIds.Count}\n" + $"Elementos creados: {createdIds.Count}\n" + spacingText, createdIds.Count, 0, createdIds.Count);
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
			List<ElementId> selectedIds = uidoc.Selection.GetElementIds().ToList();
			if (selectedIds.Count < 2)
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "Seleccione al menos 2 elementos para alinear", item3: 0, item4: 0, item5: 0);
			}
			// The center of each element is the midpoint of its bounding box. Elements without a
			// box are dropped here, and the summary counts only the elements that remain.
			List<(ElementId ElementId, XYZ GeomCenter, BoundingBoxXYZ BoundingBox)> centers = new List<(ElementId ElementId, XYZ GeomCenter, BoundingBoxXYZ BoundingBox)>();
			foreach (ElementId id in selectedIds)
			{
				BoundingBoxXYZ boundingBoxXYZ = doc.GetElement(id)?.get_BoundingBox(null);
				if (boundingBoxXYZ != null)
				{
					XYZ center = new XYZ((boundingBoxXYZ.Min.X + boundingBoxXYZ.Max.X) / 2.0, (boundingBoxXYZ.Min.Y + boundingBoxXYZ.Max.Y) / 2.0, (boundingBoxXYZ.Min.Z + boundingBoxXYZ.Max.Z) / 2.0);
					centers.Add((id, center, boundingBoxXYZ));
				}
			}
			if (centers.Count < 2)
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "No se pudieron obtener posiciones de los elementos", item3: 0, item4: 0, item5: 0);
			}
			(ElementId, XYZ, BoundingBoxXYZ) reference = centers.First();
			double spreadX = centers.Max(e => e.GeomCenter.X) - centers.Min(e => e.GeomCenter.X);
			double spreadY = centers.Max(e => e.GeomCenter.Y) - centers.Min(e => e.GeomCenter.Y);
			int alignedCount = 0;
			string axis;
			// The axis with the smaller spread of centers is chosen, so elements roughly in a
			// column along Y are lined up in X. A tie picks X.
			if (spreadX <= spreadY)
			{
				axis = "X";
				foreach (var other in centers.Skip(1))
				{
					double offsetX = reference.Item2.X - other.Item2.X;
					// Offsets under 0.001 ft are treated as already aligned and are neither moved
					// nor counted.
					if (Math.Abs(offsetX) > 0.001)
					{
						ElementTransformUtils.MoveElement(doc, other.Item1, new XYZ(offsetX, 0.0, 0.0));
						alignedCount++;
					}
				}
			}
			else
			{
				axis = "Y";
				foreach (var other in centers.Skip(1))
				{
					double offsetY = reference.Item2.Y - other.Item2.Y;
					if (Math.Abs(offsetY) > 0.001)
					{
						ElementTransformUtils.MoveElement(doc, other.Item1, new XYZ(0.0, offsetY, 0.0));
						alignedCount++;
					}
				}
			}
			// The summary names the reference by category, then by element name, and finally by a
			// fixed label.
			Element element = doc.GetElement(reference.Item1);
			string referenceName = element?.Category?.Name;
			if (referenceName == null)
			{
				referenceName = element?.Name;
				if (referenceName == null)
				{
					referenceName = "elemento de referencia";
				}
			}
			return new ValueTuple<bool, string, int, int, int>(item1: true, "Elementos alineados exitosamente\nReferencia: " + referenceName + "\nEje de alineación: " + axis + "\n" + $"Elementos alineados: {alignedCount} de {centers.Count - 1}", 0, alignedCount, alignedCount);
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
			List<ElementId> selectedIds = uidoc.Selection.GetElementIds().ToList();
			if (selectedIds.Count < 3)
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "Seleccione al menos 3 elementos para distribuir equidistantemente", item3: 0, item4: 0, item5: 0);
			}
			List<(ElementId ElementId, XYZ Center)> centers = new List<(ElementId ElementId, XYZ Center)>();
			foreach (ElementId id in selectedIds)
			{
				BoundingBoxXYZ boundingBoxXYZ = doc.GetElement(id)?.get_BoundingBox(null);
				if (boundingBoxXYZ != null)
				{
					XYZ center = new XYZ((boundingBoxXYZ.Min.X + boundingBoxXYZ.Max.X) / 2.0, (boundingBoxXYZ.Min.Y + boundingBoxXYZ.Max.Y) / 2.0, (boundingBoxXYZ.Min.Z + boundingBoxXYZ.Max.Z) / 2.0);
					centers.Add((id, center));
				}
			}
			if (centers.Count < 3)
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "No se pudieron obtener posiciones de los elementos", item3: 0, item4: 0, item5: 0);
			}
			double spreadX = centers.Max(e => e.Center.X) - centers.Min(e => e.Center.X);
			double spreadY = centers.Max(e => e.Center.Y) - centers.Min(e => e.Center.Y);
			// The spread that is larger or equal decides the axis, the opposite of the rule used
			// for alignment. Elements are then sorted along that axis.
			bool alongX = spreadX >= spreadY;
			string axis = (alongX ? "X" : "Y");
			centers = (alongX ? centers.OrderBy(e => e.Center.X).ToList() : centers.OrderBy(e => e.Center.Y).ToList());
			double start = (alongX ? centers.First().Center.X : centers.First().Center.Y);
			double end = (alongX ? centers.Last().Center.X : centers.Last().Center.Y);
			// The first and last elements stay where they are, and the interior ones are placed at
			// equal steps between them. For centers at 0, 1, 7 and 10 the step is 10/3. The
			// element at 1 moves by about +2.33 and the one at 7 moves by about −0.33.
			double step = (end - start) / (centers.Count - 1);
			int movedCount = 0;
			for (int i = 1; i < centers.Count - 1; i++)
			{
				double target = start + step * i;
				double current = (alongX ? centers[i].Center.X : centers[i].Center.Y);
				double offset = target - current;
				if (Math.Abs(offset) > 0.001)
				{
					// Only the chosen axis changes, so positions on the other axis and in height
					// are kept.
					XYZ translation = (alongX ? new XYZ(offset, 0.0, 0.0) : new XYZ(0.0, offset, 0.0));
					ElementTransformUtils.MoveElement(doc, centers[i].ElementId, translation);
					movedCount++;
				}
			}
			return new ValueTuple<bool, string, int, int, int>(item1: true, "Elementos distribuidos equidistantemente\nEje de distribución: " + axis + "\n" + $"Espaciado resultante: {step * 0.3048:F2}m\n" + $"Distancia total: {(end - start) * 0.3048:F2}m\n" + $"Elementos movidos: {movedCount} de {centers.Count - 2}", 0, movedCount, movedCount);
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
			List<ElementId> selectedIds = uidoc.Selection.GetElementIds().ToList();
			if (selectedIds.Count < 2)
			{
				return new ValueTuple<bool, string, int, int, int>(item1: false, "Seleccione al menos 2 elementos para unir geometría", item3: 0, item4: 0, item5: 0);
			}
			int joinedCount = 0;
			// Every other selected element is joined to the first selected one; the others are not
			// joined to each other.
			Element first = doc.GetElement(selectedIds.First());
			foreach (ElementId id in selectedIds.Skip(1))
			{
				Element other = doc.GetElement(id);
				// Pairs that are already joined are skipped and do not count toward the number of
				// new joins.
				if (JoinGeometryUtils.AreElementsJoined(doc, first, other))
				{
					continue;
				}
				// A join that fails is logged and skipped, so one bad pair does not stop the rest.
				// The method still reports success with the number of joins that worked.
				try
				{
					JoinGeometryUtils.JoinGeometry(doc, first, other);
					joinedCount++;
				}
				catch (Exception ex)
				{
					global::Diagnostics2.ErrorLogger.LogException("Chat", "ChatView.Commands.JoinGeometryInternal", ex);
				}
			}
			return new ValueTuple<bool, string, int, int, int>(item1: true, $"{joinedCount} unión(es) de geometría creada(s)", 0, joinedCount, joinedCount);
		}
		catch (Exception ex)
		{
			return new ValueTuple<bool, string, int, int, int>(item1: false, "Error: " + ex.Message, item3: 0, item4: 0, item5: 0);
		}
	}
}
