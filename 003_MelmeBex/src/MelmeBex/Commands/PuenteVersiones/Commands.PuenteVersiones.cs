/*
 * Copies a Revit document's documentation into a PaqueteModelo. PuenteDocumentacion.Leer collects
 * view templates, ordinary views, schedules, sheets, annotations owned by the collected views, and
 * model groups, and turns each into a DTO through the Vista, Tabla, Plano and Anotacion helpers.
 * Views must be read before annotations, because the annotation pass depends on the view ids
 * gathered first. Each element is read in its own try block, so one failing element is logged and
 * skipped without stopping the export. SilenciadorFamilia is a separate failure preprocessor that
 * deletes warnings, rolls back on any error and keeps the first error's text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.BrickEdges;
using Autodesk.Revit.DB;

namespace MelmeBex.Commands.PuenteVersiones;

/// <summary>
/// Plugged into a transaction's failure handling. Warnings are deleted so they are never shown, and
/// any failure above warning severity rolls the transaction back.
/// </summary>
internal sealed class SilenciadorFamilia : IFailuresPreprocessor
{
	/// <summary>
	/// Text of the first non-warning failure seen over this instance's lifetime. Later errors,
	/// including ones from later transactions that reuse the instance, never overwrite it. Null
	/// means no error has been seen.
	/// </summary>
	public string Error { get; private set; }

	public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
	{
		bool hayError = false;
		foreach (FailureMessageAccessor failureMessage in fa.GetFailureMessages())
		{
			if (failureMessage.GetSeverity() == FailureSeverity.Warning)
			{
				// Because warnings are deleted and skipped, a batch made up only of warnings
				// returns Continue and the transaction commits.
				fa.DeleteWarning(failureMessage);
				continue;
			}
			hayError = true;
			if (Error == null)
			{
				// Reading the description can throw. In that case a fixed fallback text is stored,
				// so Error is still set and later errors are still ignored.
				try
				{
					Error = failureMessage.GetDescriptionText();
				}
				catch
				{
					Error = "error de Revit";
				}
			}
		}
		if (!hayError)
		{
			return FailureProcessingResult.Continue;
		}
		// A single error rolls back the whole transaction, even when every other message was only
		// a warning.
		return FailureProcessingResult.ProceedWithRollBack;
	}
}
internal static class PuenteDocumentacion
{
	/// <summary>
	/// View types that get exported. Views or templates of any other type are skipped. Schedules
	/// take their own branch and sheets are read in a separate pass.
	/// </summary>
	private static readonly HashSet<ViewType> TiposVista = new HashSet<ViewType>
	{
		ViewType.FloorPlan,
		ViewType.CeilingPlan,
		ViewType.EngineeringPlan,
		ViewType.Section,
		ViewType.Elevation,
		ViewType.ThreeD,
		ViewType.DraftingView,
		ViewType.Detail
	};

	/// <summary>
	/// Order in which view-range planes are written. Each plane becomes one triple whose first
	/// element is the plane's enum value, so the list follows this array's order.
	/// </summary>
	private static readonly PlanViewPlane[] Planos = new PlanViewPlane[]
	{
		PlanViewPlane.CutPlane,
		PlanViewPlane.TopClipPlane,
		PlanViewPlane.BottomClipPlane,
		PlanViewPlane.ViewDepthPlane
	};

	public static void Leer(Document doc, PaqueteModelo paq)
	{
		// Ids of the non-template views that were read successfully. The annotation pass keeps
		// only elements owned by one of these views. Elements in templates, sheets, schedules or
		// views whose Vista call threw are therefore left out, since Add runs only after Vista
		// returns.
		HashSet<long> vistasLeidas = new HashSet<long>();
		foreach (View vista in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
		{
			try
			{
				// Templates go to Plantillas and are never added to the id set. Schedule templates
				// fall through here, because their view type is not in TiposVista.
				if (vista.IsTemplate)
				{
					if (TiposVista.Contains(vista.ViewType))
					{
						paq.Plantillas.Add(Vista(doc, vista, paq));
					}
				}
				else if (vista is ViewSchedule vs)
				{
					// Tabla returns null for revision and keynote schedules, and those are not
					// added.
					TablaDto tablaDto = Tabla(vs);
					if (tablaDto != null)
					{
						paq.Tablas.Add(tablaDto);
					}
				}
				else if (TiposVista.Contains(vista.ViewType))
				{
					paq.Vistas.Add(Vista(doc, vista, paq));
					vistasLeidas.Add(vista.Id.ElementIdToLong());
				}
			}
			catch (Exception ex)
			{
				Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteDocumentacion.Vista", "[Puente] " + vista.Name + ": " + ex.Message, ex);
			}
		}
		// Sheets are read in a second pass. The IsTemplate filter keeps only real sheets, and a
		// failing sheet is logged by its number.
		foreach (ViewSheet hoja in from s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
			where !s.IsTemplate
			select s)
		{
			try
			{
				paq.Planos.Add(Plano(doc, hoja));
			}
			catch (Exception ex2)
			{
				Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteDocumentacion.Plano", "[Puente] " + hoja.SheetNumber + ": " + ex2.Message, ex2);
			}
		}
		// Scans every instance element in the document. Only view-specific elements owned by an
		// exported view are converted; unsupported kinds come back null and are dropped.
		foreach (Autodesk.Revit.DB.Element elemento in new FilteredElementCollector(doc).WhereElementIsNotElementType())
		{
			if (!elemento.ViewSpecific || elemento.OwnerViewId == null || !vistasLeidas.Contains(elemento.OwnerViewId.ElementIdToLong()))
			{
				continue;
			}
			try
			{
				AnotacionDto anotacionDto = Anotacion(doc, elemento);
				if (anotacionDto != null)
				{
					paq.Anotaciones.Add(anotacionDto);
				}
			}
			catch (Exception ex3)
			{
				Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteDocumentacion.Anotacion", ex3);
			}
		}
		foreach (Group grupo in new FilteredElementCollector(doc).OfClass(typeof(Group)).Cast<Group>())
		{
			// Only model groups that have a type are kept. Their members are stored as id numbers
			// of this source document.
			if (grupo.ViewSpecific || grupo.GroupType == null)
			{
				continue;
			}
			paq.Grupos.Add(new GrupoDto
			{
				Tipo = grupo.GroupType.Name,
				Miembros = grupo.GetMemberIds().Select((ElementId id) => id.ElementIdToLong()).ToList()
			});
		}
	}

	/// <summary>
	/// Builds a VistaDto from a view or template. Each property group (scale, detail and style,
	/// crop, range, 3D camera, each category) has its own try block. If a read throws, only that
	/// group's fields keep their defaults and the rest is still read. The last call also fills the
	/// package's shared filter and pattern collections, which is why the package is passed in.
	/// </summary>
	private static VistaDto Vista(Document doc, View v, PaqueteModelo paq)
	{
		VistaDto vistaDto = new VistaDto
		{
			Id = v.Id.ElementIdToLong(),
			Nombre = v.Name,
			Tipo = v.ViewType.ToString(),
			TipoVista = doc.GetElement(v.GetTypeId())?.Name,
			Parametros = PuenteLecturaParametros.Leer(v)
		};
		try
		{
			vistaDto.Escala = v.Scale;
		}
		catch (Exception ex)
		{
			Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteDocumentacion.Escala", ex);
		}
		try
		{
			vistaDto.Detalle = (int)v.DetailLevel;
			vistaDto.Estilo = (int)v.DisplayStyle;
		}
		catch (Exception ex2)
		{
			Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteDocumentacion.Estilo", ex2);
		}
		try
		{
			vistaDto.Recorte = v.CropBoxActive;
			vistaDto.RecorteVisible = v.CropBoxVisible;
			BoundingBoxXYZ cropBox = v.CropBox;
			if (cropBox != null)
			{
				vistaDto.CajaMin = PuenteGeometria.ToArray(cropBox.Min);
				vistaDto.CajaMax = PuenteGeometria.ToArray(cropBox.Max);
				// The box's Min and Max are in its own coordinate system, so the transform is kept
				// to place them in model space.
				vistaDto.CajaTransformacion = Transf(cropBox.Transform);
			}
		}
		catch (Exception ex3)
		{
			Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteDocumentacion.Recorte", ex3);
		}
		if (v is ViewPlan viewPlan)
		{
			// -1 marks a plan that has no generating level.
			vistaDto.NivelId = viewPlan.GenLevel?.Id.ElementIdToLong() ?? (-1);
			try
			{
				PlanViewRange rango = viewPlan.GetViewRange();
				// Each triple holds {plane enum value, level id, offset}, all as doubles. For
				// example, the cut plane at offset 4.0 on level 311 gives {CutPlane's value, 311,
				// 4.0}.
				vistaDto.Rango = Planos.Select((PlanViewPlane p) => new double[3]
				{
					(int)p,
					rango.GetLevelId(p).ElementIdToLong(),
					rango.GetOffset(p)
				}).ToList();
			}
			catch (Exception ex4)
			{
				Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteDocumentacion.Rango", ex4);
			}
		}
		// 3D templates are excluded, so only actual 3D views carry camera and section-box data.
		if (v is View3D view3D && !v.IsTemplate)
		{
			try
			{
				ViewOrientation3D orientation = view3D.GetOrientation();
				vistaDto.Ojo = PuenteGeometria.ToArray(orientation.EyePosition);
				vistaDto.Arriba = PuenteGeometria.ToArray(orientation.UpDirection);
				vistaDto.Adelante = PuenteGeometria.ToArray(orientation.ForwardDirection);
				vistaDto.Perspectiva = view3D.IsPerspective;
				// The section box is stored only when it is active; otherwise the Seccion fields
				// stay unset.
				if (view3D.IsSectionBoxActive)
				{
					BoundingBoxXYZ sectionBox = view3D.GetSectionBox();
					vistaDto.SeccionMin = PuenteGeometria.ToArray(sectionBox.Min);
					vistaDto.SeccionMax = PuenteGeometria.ToArray(sectionBox.Max);
					vistaDto.SeccionTransformacion = Transf(sectionBox.Transform);
				}
			}
			catch (Exception ex5)
			{
				Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteDocumentacion.Vista3D", ex5);
			}
		}
		// Records every category the view hides, as built-in category values. A category whose
		// check throws is logged, and the remaining categories are still checked.
		foreach (Category category in doc.Settings.Categories)
		{
			try
			{
				if (v.CanCategoryBeHidden(category.Id) && v.GetCategoryHidden(category.Id))
				{
					vistaDto.CategoriasOcultas.Add((int)category.GetBuiltInCategory());
				}
			}
			catch (Exception ex6)
			{
				Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteDocumentacion.Categoria", ex6);
			}
		}
		PuenteVisibilidad.LeerGraficos(doc, v, vistaDto, paq.FiltrosVista, paq.Patrones);
		return vistaDto;
	}

	/// <summary>
	/// Flattens a transform into 12 numbers: the origin, then BasisX, BasisY and BasisZ, each as X,
	/// Y, Z. For example, the identity transform gives {0,0,0, 1,0,0, 0,1,0, 0,0,1}.
	/// </summary>
	internal static double[] Transf(Transform t)
	{
		return new double[12]
		{
			t.Origin.X, t.Origin.Y, t.Origin.Z, t.BasisX.X, t.BasisX.Y, t.BasisX.Z, t.BasisY.X, t.BasisY.Y, t.BasisY.Z, t.BasisZ.X,
			t.BasisZ.Y, t.BasisZ.Z
		};
	}

	/// <summary>
	/// Returns null for title-block revision schedules and internal keynote schedules. Fields are
	/// kept in definition order, and sort entries and filters point at a field by its index in that
	/// order.
	/// </summary>
	private static TablaDto? Tabla(ViewSchedule vs)
	{
		if (vs.IsTitleblockRevisionSchedule || vs.IsInternalKeynoteSchedule)
		{
			return null;
		}
		ScheduleDefinition definition = vs.Definition;
		TablaDto tablaDto = new TablaDto
		{
			Id = vs.Id.ElementIdToLong(),
			Nombre = vs.Name,
			CategoriaId = ((definition.CategoryId == ElementId.InvalidElementId) ? 0 : ((int)definition.CategoryId.ElementIdToLong())),
			Itemizar = definition.IsItemized,
			TotalGeneral = definition.ShowGrandTotal,
			TotalCuenta = definition.ShowGrandTotalCount,
			Titulo = definition.ShowTitle,
			Encabezados = definition.ShowHeaders
		};
		// Field ids in field order. IndexOf turns a sort or filter field id into a position: a
		// filter on the third field gets Campo 2, and an id not found gives -1.
		List<ScheduleFieldId> list = new List<ScheduleFieldId>();
		for (int i = 0; i < definition.GetFieldCount(); i++)
		{
			ScheduleField field = definition.GetField(i);
			list.Add(field.FieldId);
			CampoDto campoDto = new CampoDto
			{
				Nombre = field.GetName(),
				TipoCampo = (int)field.FieldType,
				Cabecera = field.ColumnHeading,
				Oculto = field.IsHidden
			};
			long value = field.ParameterId.ElementIdToLong();
			if (value < 0)
			{
				campoDto.Width = (int)value;
			}
			tablaDto.Campos.Add(campoDto);
		}
		for (int j = 0; j < definition.GetSortGroupFieldCount(); j++)
		{
			ScheduleSortGroupField sortGroupField = definition.GetSortGroupField(j);
			tablaDto.Orden.Add(new OrdenDto
			{
				Campo = list.IndexOf(sortGroupField.FieldId),
				Descendente = (sortGroupField.SortOrder == ScheduleSortOrder.Descending),
				Encabezado = sortGroupField.ShowHeader,
				Pie = sortGroupField.ShowFooter,
				LineaEnBlanco = sortGroupField.ShowBlankLine
			});
		}
		for (int k = 0; k < definition.GetFilterCount(); k++)
		{
			ScheduleFilter filter = definition.GetFilter(k);
			FiltroDto filtroDto = new FiltroDto
			{
				Campo = list.IndexOf(filter.FieldId),
				Tipo = (int)filter.FilterType
			};
			// At most one value kind is copied per filter. A filter that has none of the three
			// keeps all its value fields unset.
			if (filter.IsStringValue)
			{
				filtroDto.Txt = filter.GetStringValue();
			}
			else if (filter.IsDoubleValue)
			{
				filtroDto.NumericValue = filter.GetDoubleValue();
			}
			else if (filter.IsIntegerValue)
			{
				filtroDto.IntegerValue = filter.GetIntegerValue();
			}
			tablaDto.Filtros.Add(filtroDto);
		}
		return tablaDto;
	}

	/// <summary>
	/// Reads a sheet's number, name and parameters, its title block, and where its viewports and
	/// schedules sit, all into one PlanoDto.
	/// </summary>
	private static PlanoDto Plano(Document doc, ViewSheet s)
	{
		PlanoDto planoDto = new PlanoDto
		{
			Id = s.Id.ElementIdToLong(),
			Numero = s.SheetNumber,
			Nombre = s.Name,
			Parametros = PuenteLecturaParametros.Leer(s)
		};
		// Only the first title block found on the sheet is recorded. A sheet without one leaves
		// the title-block fields null.
		if (new FilteredElementCollector(doc, s.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement() is FamilyInstance familyInstance)
		{
			planoDto.CajetinFamilia = familyInstance.Symbol.FamilyName;
			planoDto.CajetinTipo = familyInstance.Symbol.Name;
		}
		foreach (ElementId allViewport in s.GetAllViewports())
		{
			if (!(doc.GetElement(allViewport) is Viewport viewport))
			{
				continue;
			}
			// The position is the viewport box centre in sheet coordinates, and the viewport type
			// is stored by name.
			VentanaDto ventanaDto = new VentanaDto
			{
				VistaId = viewport.ViewId.ElementIdToLong(),
				Centro = PuenteGeometria.ToArray(viewport.GetBoxCenter()),
				TipoVentana = doc.GetElement(viewport.GetTypeId())?.Name
			};
			planoDto.Ventanas.Add(ventanaDto);
		}
		// Schedules are placed on sheets by ScheduleSheetInstance rather than by viewports, so
		// they are collected separately and flagged EsTabla. Title-block revision schedules are
		// excluded, matching Tabla.
		foreach (ScheduleSheetInstance item in from ScheduleSheetInstance instance in new FilteredElementCollector(doc, s.Id).OfClass(typeof(ScheduleSheetInstance))
			where !instance.IsTitleblockRevisionSchedule
			select instance)
		{
			VentanaDto ventanaDto2 = new VentanaDto
			{
				VistaId = item.ScheduleId.ElementIdToLong(),
				EsTabla = true,
				Centro = PuenteGeometria.ToArray(item.Point)
			};
			planoDto.Ventanas.Add(ventanaDto2);
		}
		return planoDto;
	}

	/// <summary>
	/// Converts one view-owned element into an AnotacionDto keyed by its owner view, choosing Clase
	/// from the element's runtime type. Null means the kind is unsupported or lacks the data this
	/// method requires.
	/// </summary>
	private static AnotacionDto? Anotacion(Document doc, Autodesk.Revit.DB.Element e)
	{
		AnotacionDto anotacionDto = new AnotacionDto
		{
			VistaId = e.OwnerViewId.ElementIdToLong(),
			Tipo = doc.GetElement(e.GetTypeId())?.Name
		};
		switch (e)
		{
		case TextNote textNote:
			anotacionDto.Clase = "Texto";
			anotacionDto.Texto = textNote.Text;
			anotacionDto.Punto = PuenteGeometria.ToArray(textNote.Coord);
			anotacionDto.Ancho = textNote.Width;
			return anotacionDto;
		case DetailCurve detailCurve:
			anotacionDto.Clase = "Linea";
			anotacionDto.Curva = PuenteGeometria.Curva(detailCurve.GeometryCurve);
			// For lines, the type name is replaced by the line style name, or null if the line has
			// none.
			anotacionDto.Tipo = detailCurve.LineStyle?.Name;
			return anotacionDto;
		case FilledRegion filledRegion:
			anotacionDto.Clase = "Region";
			anotacionDto.Bucles = filledRegion.GetBoundaries().Select((CurveLoop b) => b.Select(PuenteGeometria.Curva).ToList()).ToList();
			return anotacionDto;
		case Dimension dimension:
			// Spot dimensions and dimensions whose curve is not a Line are skipped.
			if (dimension is SpotDimension || !(dimension.Curve is Line { Origin: var origin, Direction: var direction }))
			{
				return null;
			}
			anotacionDto.Clase = "Cota";
			// A segment is built from origin minus direction to origin plus direction. With a unit
			// direction this is a two-unit segment centred on the origin, which records the line's
			// position and direction.
			anotacionDto.Curva = PuenteGeometria.Curva(Line.CreateBound(origin - direction, origin + direction));
			anotacionDto.Referencias = new List<string>();
			anotacionDto.RefElementos = new List<long>();
			anotacionDto.RefNombres = new List<string>();
			// Three parallel lists hold one entry per reference: the stable reference string, the
			// element id, and a name. The name is filled only for grids, levels and reference
			// planes and is empty otherwise, and a shared index ties the three entries together.
			foreach (Reference reference in dimension.References)
			{
				Autodesk.Revit.DB.Element element = doc.GetElement(reference.ElementId);
				anotacionDto.Referencias.Add(reference.ConvertToStableRepresentation(doc));
				anotacionDto.RefElementos.Add(reference.ElementId.ElementIdToLong());
				anotacionDto.RefNombres.Add((element is Autodesk.Revit.DB.Grid || element is Level || element is ReferencePlane) ? element.Name : "");
			}
			// A dimension with fewer than two references gives null.
			return (anotacionDto.Referencias.Count >= 2) ? anotacionDto : null;
		case Autodesk.Revit.DB.Architecture.RoomTag roomTag:
			anotacionDto.Clase = "EtiquetaHab";
			anotacionDto.Elemento = roomTag.Room?.Id.ElementIdToLong() ?? (-1);
			anotacionDto.Punto = ((roomTag.Location is LocationPoint locationPoint) ? PuenteGeometria.ToArray(locationPoint.Point) : null);
			// Room tags with no room or no point location are dropped.
			return (anotacionDto.Elemento >= 0 && anotacionDto.Punto != null) ? anotacionDto : null;
		case FamilyInstance familyInstance:
		{
			// Family instances not placed by a point are skipped. The result is also dropped when
			// no family name could be read.
			if (!(familyInstance.Location is LocationPoint locationPoint2))
			{
				return null;
			}
			anotacionDto.Clase = "Detalle";
			anotacionDto.Familia = familyInstance.Symbol?.FamilyName;
			anotacionDto.Tipo = familyInstance.Symbol?.Name;
			anotacionDto.Punto = PuenteGeometria.ToArray(locationPoint2.Point);
			anotacionDto.Rotacion = locationPoint2.Rotation;
			anotacionDto.Parametros = PuenteLecturaParametros.Leer(familyInstance);
			return anotacionDto.Familia != null ? anotacionDto : null;
		}
		case IndependentTag independentTag:
			anotacionDto.Clase = "Etiqueta";
			// Only the first tagged local element is kept. A tag with no local element gets -1 and
			// is then dropped.
			anotacionDto.Elemento = independentTag.EnumerateTaggedLocalElementIds().FirstOrDefault()?.ElementIdToLong() ?? (-1);
			anotacionDto.Punto = PuenteGeometria.ToArray(independentTag.TagHeadPosition);
			anotacionDto.Lider = independentTag.HasLeader;
			anotacionDto.Orientacion = (int)independentTag.TagOrientation;
			if (doc.GetElement(independentTag.GetTypeId()) is FamilySymbol familySymbol)
			{
				anotacionDto.Familia = familySymbol.FamilyName;
				anotacionDto.Tipo = familySymbol.Name;
			}
			return (anotacionDto.Elemento >= 0) ? anotacionDto : null;
		default:
			return null;
		}
	}
}
