/*
 * Turns each eligible element of a Revit document into a mesh model grouped by material, together
 * with its name, category, type, level and placement frame. CreateContext must run first: it
 * builds the shared SkpImportSettings with the scope, geometry options, phase and level tables.
 * CollectElements or IsIncluded then filter elements through IsExportable, which drops them
 * silently, and GetSkipReason, which records a reason. BuildGeometry reads each element's
 * geometry, flattens nested instances, and writes vertices and faces through a per-call
 * ExportContext. Vertices are expressed in the element's own frame, as given by GetPlacementFrame.
 */
#nullable enable
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Diagnostics2;
using Excavation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Budgeting;

internal static class ElementExporter
{
	public const string PrefijoId = "r:";

	/// <summary>
	/// Categories that IsExportable always rejects outright, with no skip reason recorded.
	/// </summary>
	private static readonly HashSet<BuiltInCategory> Excluidas = new HashSet<BuiltInCategory>
	{
		(BuiltInCategory)(-2000500),
		(BuiltInCategory)(-2000160),
		(BuiltInCategory)(-2003200),
		(BuiltInCategory)(-2003600),
		(BuiltInCategory)(-2000240),
		(BuiltInCategory)(-2000220),
		(BuiltInCategory)(-2000301),
		(BuiltInCategory)(-2000051),
		(BuiltInCategory)(-2001352),
		(BuiltInCategory)(-2000095),
		(BuiltInCategory)(-2000267),
		(BuiltInCategory)(-2010001),
		(BuiltInCategory)(-2000530),
		(BuiltInCategory)(-2000045),
		(BuiltInCategory)(-2000710),
		(BuiltInCategory)(-2000278),
		(BuiltInCategory)(-2001271),
		(BuiltInCategory)(-2001272),
		(BuiltInCategory)(-2009645),
		(BuiltInCategory)(-2000321),
		(BuiltInCategory)(-2000173),
		(BuiltInCategory)(-2000320),
		(BuiltInCategory)(-2000322),
		(BuiltInCategory)(-2000898),
		(BuiltInCategory)(-2000996),
		(BuiltInCategory)(-2000997),
		(BuiltInCategory)(-2000999),
		(BuiltInCategory)(-2000897),
		(BuiltInCategory)(-2000994),
		(BuiltInCategory)(-2000995),
		(BuiltInCategory)(-2008043),
		(BuiltInCategory)(-2008015),
		(BuiltInCategory)(-2008037),
		(BuiltInCategory)(-2000066),
		(BuiltInCategory)(-2000079),
		(BuiltInCategory)(-2000831),
		(BuiltInCategory)(-2000938),
		(BuiltInCategory)(-2000906),
		(BuiltInCategory)(-2001370),
		(BuiltInCategory)(-2008045),
		(BuiltInCategory)(-2008001),
		(BuiltInCategory)(-2008072),
		(BuiltInCategory)(-2008066),
		(BuiltInCategory)(-2008051),
		(BuiltInCategory)(-2008021),
		(BuiltInCategory)(-2008136),
		(BuiltInCategory)(-2008139),
		(BuiltInCategory)(-2008140),
		(BuiltInCategory)(-2008141),
		(BuiltInCategory)(-2000977),
		(BuiltInCategory)(-2000111)
	};

	/// <summary>
	/// Categories that GetSkipReason reports as AceroDesactivado whenever the settings have Acero
	/// turned off.
	/// </summary>
	private static readonly HashSet<BuiltInCategory> DeAcero = new HashSet<BuiltInCategory>
	{
		(BuiltInCategory)(-2009000),
		(BuiltInCategory)(-2009003),
		(BuiltInCategory)(-2009009),
		(BuiltInCategory)(-2009017),
		(BuiltInCategory)(-2009016),
		(BuiltInCategory)(-2009060)
	};

	/// <summary>
	/// Categories that GetSkipReason always reports as IncluidoEnOtro, whatever the settings.
	/// </summary>
	private static readonly HashSet<BuiltInCategory> PartesDeEscalera = new HashSet<BuiltInCategory>
	{
		(BuiltInCategory)(-2000919),
		(BuiltInCategory)(-2000920),
		(BuiltInCategory)(-2000952)
	};

	// Id estable de un elemento del modelo (único entre proyectos gracias al GUID de Revit).
	public static string GetUniqueKey(Element e) => StringTable.ResourceString2217() + e.UniqueId;

	// Contexto del modelo. 'vista' (el ojo 3D del visor) limita la geometría a lo
	// visible; se ignora si 'alcance' es ModeloCompleto o si no hay vista.
	public static SkpImportSettings CreateContext(Document doc, View3D? vista, ExportScope alcance, bool acero)
	{
		// Alcance is forced to ModeloCompleto when there is no view, so the rest of the class can
		// test Alcance alone for view-scoped behaviour.
		SkpImportSettings settings = new SkpImportSettings
		{
			Doc = doc,
			Vista = vista,
			Alcance = vista == null ? ExportScope.ModeloCompleto : alcance,
			Acero = acero
		};
		// References and non-visible objects are off, so get_Geometry returns only visible
		// geometry without reference data.
		settings.Opciones = new Options
		{
			ComputeReferences = false,
			IncludeNonVisibleObjects = false
		};
		// Exactly one of View or DetailLevel is set: in view scope the view decides the detail,
		// otherwise Fine is fixed.
		if (vista != null && settings.Alcance == ExportScope.VistaActual)
		{
			settings.Opciones.View = vista;
		}
		else
		{
			settings.Opciones.DetailLevel = ViewDetailLevel.Fine;
		}
		try
		{
			// The phase comes from a view parameter read as an ElementId; when there is no view or
			// no such parameter, the value Fase already had is kept.
			Parameter? parameter = vista?.get_Parameter((BuiltInParameter)(-1012102));
			if (parameter != null)
			{
				settings.Fase = parameter.AsElementId();
			}
			// If Fase is still InvalidElementId, the last phase in document order is used, so
			// phase filtering is active whenever the document has phases.
			if (settings.Fase == ElementId.InvalidElementId && doc.Phases.Size > 0)
			{
				settings.Fase = doc.Phases[doc.Phases.Size - 1].Id;
			}
		}
		catch (Exception exception)
		{
			// A failure while reading the phase is logged but not rethrown, and the context is
			// still returned.
			ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2218(), exception);
		}
		// Every level is recorded twice: in Niveles for elevation lookup and in NombreNivel for
		// lookup by id.
		foreach (Level nivel in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
		{
			settings.Niveles.Add(new LevelInfo
			{
				Nombre = MiscHelpers.NormalizeWhitespace(nivel.Name),
				CotaPies = nivel.Elevation
			});
			settings.NombreNivel[nivel.Id] = MiscHelpers.NormalizeWhitespace(nivel.Name);
		}
		// Only Niveles is reduced to representative levels; NombreNivel keeps every level, so
		// ResolveLevel can still name an element's own level.
		settings.Niveles = MiscHelpers.SelectRepresentativeLevels(settings.Niveles);
		return settings;
	}

	// Elementos candidatos según el alcance. Los descartados se devuelven aparte
	// con su motivo, para el reporte.
	public static List<Element> CollectElements(SkpImportSettings settings, List<(Element Elemento, SkipReason Motivo)> omitidos)
	{
		// In view scope the collector only yields elements visible in that view; otherwise it
		// scans the whole document.
		FilteredElementCollector filteredElementCollector = ((settings.Alcance == ExportScope.VistaActual && settings.Vista != null) ? new FilteredElementCollector(settings.Doc, settings.Vista.Id) : new FilteredElementCollector(settings.Doc));
		List<Element> elementos = new List<Element>();
		foreach (Element elemento in filteredElementCollector.WhereElementIsNotElementType())
		{
			// Elements failing IsExportable are dropped without a record; only those with a
			// SkipReason are added to omitidos for the report.
			if (!IsExportable(elemento))
			{
				continue;
			}
			SkipReason? motivo = GetSkipReason(settings, elemento);
			if (motivo.HasValue)
			{
				omitidos.Add((elemento, motivo.Value));
			}
			else
			{
				elementos.Add(elemento);
			}
		}
		return elementos;
	}

	// Pertenencia a la misma población que CollectElements, sin exportar.
	public static bool IsIncluded(SkpImportSettings settings, Element e)
	{
		// The same two tests as CollectElements, applied in the same order, so both methods agree
		// on the same element.
		if (!IsExportable(e) || GetSkipReason(settings, e).HasValue)
		{
			return false;
		}
		// Outside view scope the tests above decide alone, with no visibility check.
		if (settings.Alcance != ExportScope.VistaActual || settings.Vista == null)
		{
			return true;
		}
		// A view-scoped collector restricted to this one id tells whether the element is visible
		// in the view, matching the collector CollectElements uses.
		return new FilteredElementCollector(settings.Doc, settings.Vista.Id).WherePasses(new ElementIdSetFilter(new ElementId[1] { e.Id })).Any();
	}

	public static bool IsExportable(Element e)
	{
		try
		{
			// Types and view-specific elements such as annotations are never exported.
			if (e is ElementType || e.ViewSpecific)
			{
				return false;
			}
			Category category = e.Category;
			if (category == null || category.CategoryType != CategoryType.Model)
			{
				return false;
			}
			// The category id is narrowed to int and cast to BuiltInCategory; custom categories
			// fall outside the set and pass.
			if (Excluidas.Contains((BuiltInCategory)(int)ModelExtensions.ElementIdToLong(category.Id)))
			{
				return false;
			}
			// DirectShapes are dropped when their ApplicationId equals a fixed resource string.
			if (e is DirectShape directShape && directShape.ApplicationId == StringTable.ResourceString2219())
			{
				return false;
			}
			// Elements for which SchemaStorage.IsKeyed is true are skipped.
			if (SchemaStorage.IsKeyed(e))
			{
				return false;
			}
			// Element kinds with no solid body of their own are rejected: imports, links, groups,
			// assemblies, openings, grid and sketch lines, curves, views, materials and property
			// sets.
			if (e is ImportInstance || e is RevitLinkInstance || e is Group || e is AssemblyInstance || e is Opening || e is CurtainGridLine || e is SketchBase || e is CurveElement || e is View || e is Material || e is PropertySetElement)
			{
				return false;
			}
			// A model bounding box is required; elements without one have nothing to export. Any
			// exception in these checks also yields false.
			return e.get_BoundingBox(null) != null;
		}
		catch
		{
			return false;
		}
	}

	private static SkipReason? GetSkipReason(SkpImportSettings settings, Element element)
	{
		try
		{
			// Category is not checked for null here; callers reach this method only after
			// IsExportable, which rejected null categories.
			BuiltInCategory builtInCategory = (BuiltInCategory)(int)ModelExtensions.ElementIdToLong(element.Category.Id);
			// Checks run in a fixed order, so an element matching several rules reports the first:
			// steel, then stair parts, curtain walls, and phase.
			if (!settings.Acero && DeAcero.Contains(builtInCategory))
			{
				return SkipReason.AceroDesactivado;
			}
			if (PartesDeEscalera.Contains(builtInCategory))
			{
				return SkipReason.IncluidoEnOtro;
			}
			if (element is Wall wall && wall.WallType.Kind == WallKind.Curtain)
			{
				return SkipReason.MuroCortina;
			}
			// Phase filtering needs both a resolved phase and an element that has phases.
			// Demolished, Past and Future statuses are all reported as Demolido.
			if (settings.Fase != ElementId.InvalidElementId && element.HasPhases())
			{
				ElementOnPhaseStatus phaseStatus = element.GetPhaseStatus(settings.Fase);
				if (phaseStatus == ElementOnPhaseStatus.Demolished || phaseStatus == ElementOnPhaseStatus.Past || phaseStatus == ElementOnPhaseStatus.Future)
				{
					return SkipReason.Demolido;
				}
			}
		}
		catch (Exception exception)
		{
			// On an exception the failure is logged and null is returned, so the element counts as
			// included.
			ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2220(), exception);
		}
		return null;
	}

	// Geometría resuelta de un elemento. 'motivo' explica por qué no se obtuvo
	// geometría (sin geometría, panel vacío o fallo de lectura).
	public static SkpFamilyDefinition? BuildGeometry(SkpImportSettings settings, Element e, out SkipReason motivo)
	{
		ExportContext context = new ExportContext();
		// SinGeometria is the default reason; it stays in effect for a null geometry and for a
		// model whose parts end up empty.
		motivo = SkipReason.SinGeometria;
		GeometryElement? geom;
		try
		{
			// A throwing read is reported separately as FalloLectura.
			geom = ReadGeometry(settings, e);
		}
		catch
		{
			motivo = SkipReason.FalloLectura;
			return null;
		}
		if (geom == null)
		{
			return null;
		}
		// Vertices are stored relative to this frame, so its inverse is needed; a frame that
		// cannot be inverted gives FalloLectura.
		double[] t = GetPlacementFrame(e);
		context.inv = TransformMath.Invert(t);
		if (context.inv == null)
		{
			motivo = SkipReason.FalloLectura;
			return null;
		}
		List<(GeometryObject, Transform?)> piezas = new List<(GeometryObject, Transform?)>();
		context.simbolo = null;
		context.doc = e.Document;
		// When the element's geometry is one family instance placed exactly at the element frame,
		// the symbol geometry is already in local coordinates. simbolo is then set, and
		// ToModelPoint only scales points instead of applying the inverse.
		if (e is FamilyInstance && GetSingleInstance(geom) is GeometryInstance instancia && MatchesTransform(instancia.Transform, t))
		{
			context.simbolo = Transform.Identity;
			CollectPieces(context.doc, instancia.GetSymbolGeometry(), null, piezas);
		}
		else
		{
			CollectPieces(context.doc, geom, null, piezas);
		}
		// PanelVacio is reported only when a Panel yields no pieces; other elements keep
		// SinGeometria.
		if (piezas.Count == 0)
		{
			if (e is Panel)
			{
				motivo = SkipReason.PanelVacio;
			}
			return null;
		}
		context.Result = new SkpFamilyDefinition();
		// One part per material id, each with its own vertex lookup, so vertex indices are local
		// to a part.
		context.partes = new Dictionary<long, (MeshPart, Dictionary<(long, long, long), int>)>();
		// The category material is resolved once and used as the last fallback for every face and
		// mesh.
		ElementId cat = GetCategoryMaterial(e.Category);
		foreach (var (pieza, tf) in piezas)
		{
			if (pieza is Solid solid)
			{
				foreach (Face face in solid.Faces)
				{
					// Each face of a solid may land in a different part, because its material is
					// resolved per face from the face, then the face style, then the solid style,
					// then the category.
					var parte = context.GetMaterialPart(ResolveMaterial(context.doc, face.MaterialElementId, face.GraphicsStyleId, solid.GraphicsStyleId, cat));
					AddFace(face, tf, (XYZ a) => context.GetVertexIndex(parte, a), parte.Item1.F);
				}
				continue;
			}
			if (pieza is Mesh mesh)
			{
				var parte = context.GetMaterialPart(ResolveMaterial(context.doc, mesh.MaterialElementId, mesh.GraphicsStyleId, ElementId.InvalidElementId, cat));
				// Meshes are moved into model space with their accumulated instance transform
				// before vertices are indexed; solids pass the transform to AddFace instead.
				AddMesh((tf == null) ? mesh : mesh.get_Transformed(tf), (XYZ a) => context.GetVertexIndex(parte, a), parte.Item1.F, null);
			}
		}
		// Parts whose faces were all degenerate or discarded are dropped. If none remain, the
		// element gives null with SinGeometria.
		MeshModel malla = new MeshModel
		{
			Partes = context.partes.Values.Select((value) => value.Item1).Where((p) => p.F.Count > 0)
				.ToList()
		};
		if (malla.Partes.Count == 0)
		{
			return null;
		}
		context.Result.Id = GetUniqueKey(e);
		context.Result.ElementId = e.Id;
		context.Result.Nombre = GetDisplayName(e);
		context.Result.Categoria = MiscHelpers.NormalizeWhitespace(e.Category?.Name);
		context.Result.Definicion = GetFamilyTypeName(e);
		context.Result.Tipo = GetTypeIdentity(e);
		context.Result.Nivel = ResolveLevel(settings, e);
		context.Result.Transform = t;
		context.Result.Malla = malla;
		// The hash is computed from the finished mesh, so two elements with identical local
		// geometry and materials get the same GeometryData.
		context.Result.GeometryData = malla.ComputeHash();
		return context.Result;
	}

	private static GeometryElement? ReadGeometry(SkpImportSettings settings, Element element)
	{
		// Rebar with a view uses its full geometry for that view. If that throws, the error is
		// logged and the general get_Geometry call with the shared options is used instead.
		if (element is Rebar rebar && settings.Vista != null)
		{
			try
			{
				return rebar.GetFullGeometryForView((View)settings.Vista);
			}
			catch (Exception exception)
			{
				ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2221(), exception);
			}
		}
		return element.get_Geometry(settings.Opciones);
	}

	// Si la geometría es un único GeometryInstance de familia (sin otros sólidos ni
	// mallas con contenido), se devuelve para usar directamente su símbolo.
	private static GeometryInstance? GetSingleInstance(GeometryElement geom)
	{
		GeometryInstance? geometryInstance = null;
		// Curves, empty solids and empty meshes are ignored. Any second instance, or any solid or
		// mesh with content, rules out the single-instance case.
		foreach (GeometryObject geometryObject in geom)
		{
			if (geometryObject is GeometryInstance instancia)
			{
				if (geometryInstance != null)
				{
					return null;
				}
				geometryInstance = instancia;
				continue;
			}
			if (geometryObject is Solid solid && solid.Faces.Size > 0)
			{
				return null;
			}
			if (geometryObject is Mesh mesh && mesh.NumTriangles > 0)
			{
				return null;
			}
		}
		return geometryInstance;
	}

	private static bool MatchesTransform(Transform transform, double[] marco)
	{
		return TransformMath.AreEqual(TransformMath.FromTransform(transform), marco);
	}

	private static void CollectPieces(Document doc, GeometryElement geom, Transform? tr, List<(GeometryObject, Transform?)> piezas)
	{
		foreach (GeometryObject geometryObject in geom)
		{
			switch (geometryObject)
			{
			case Solid solid:
				// Empty solids and meshes are skipped, and so is geometry drawn with the excluded
				// graphics style, checked by IsReferenceLineStyle.
				if (solid.Faces.Size > 0 && !IsReferenceLineStyle(doc, solid.GraphicsStyleId))
				{
					piezas.Add((solid, tr));
				}
				break;
			case Mesh mesh:
				if (mesh.NumTriangles > 0 && !IsReferenceLineStyle(doc, mesh.GraphicsStyleId))
				{
					piezas.Add((mesh, tr));
				}
				break;
			case GeometryInstance geometryInstance:
			{
				GeometryElement symbolGeometry = geometryInstance.GetSymbolGeometry();
				if (symbolGeometry != null)
				{
					// Nested instances are flattened recursively. The outer transform is
					// multiplied by the inner one, so a piece two levels deep carries outer times
					// inner.
					CollectPieces(doc, symbolGeometry, (tr == null) ? geometryInstance.Transform : tr.Multiply(geometryInstance.Transform), piezas);
				}
				break;
			}
			}
		}
	}

	// Geometría con estilo de una categoría auxiliar que no se exporta.
	private static bool IsReferenceLineStyle(Document doc, ElementId id)
	{
		if (id == ElementId.InvalidElementId)
		{
			return false;
		}
		try
		{
			if (doc.GetElement(id) is GraphicsStyle graphicsStyle)
			{
				Category graphicsStyleCategory = graphicsStyle.GraphicsStyleCategory;
				if (graphicsStyleCategory != null)
				{
					// The style's category id is compared to a fixed built-in id. Invalid ids,
					// non-style elements and lookup failures all count as not excluded.
					return ModelExtensions.ElementIdToLong(graphicsStyleCategory.Id) == -2001121L;
				}
			}
			return false;
		}
		catch
		{
			return false;
		}
	}

	// Material por la cascada: 1) material del sólido/malla (sobreescritura explícita del
	// elemento); 2) material de la categoría del estilo gráfico de la cara o del sólido;
	// 3) material de la categoría; 4) sin material.
	private static ElementId GetCategoryMaterial(Category? cat)
	{
		try
		{
			// If reading the category material throws, InvalidElementId is returned, which sends
			// the face to the part with no material.
			return cat?.Material?.Id ?? ElementId.InvalidElementId;
		}
		catch
		{
			return ElementId.InvalidElementId;
		}
	}

	private static ElementId ResolveMaterial(Document doc, ElementId explicito, ElementId estiloCara, ElementId estiloSolido, ElementId categoria)
	{
		// An explicit face or mesh material always wins over any style or category material.
		if (explicito != ElementId.InvalidElementId)
		{
			return explicito;
		}
		// The second argument is tried before the third, and the first style whose category has a
		// material decides. In BuildGeometry these are the face style, then the solid style.
		ElementId[] estilos = new ElementId[2] { estiloCara, estiloSolido };
		foreach (ElementId elementId in estilos)
		{
			if (elementId == ElementId.InvalidElementId)
			{
				continue;
			}
			try
			{
				// A failure on one style is logged, and the loop moves on to the next candidate.
				Material? material = ((doc.GetElement(elementId) as GraphicsStyle)?.GraphicsStyleCategory?.Material);
				if (material != null)
				{
					return material.Id;
				}
			}
			catch (Exception exception)
			{
				ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2222(), exception);
			}
		}
		return categoria;
	}

	// Caras planas de un único contorno → polígono. Superficies curvas o con huecos →
	// triangulación.
	private static void AddFace(Face face, Transform? tr, Func<XYZ, int> addPunto, List<int> f)
	{
		// A planar face with a usable outer loop is written as one polygon. Anything else, such as
		// a curved face or a face with holes, is triangulated.
		if (face is PlanarFace pf && GetOuterLoop(pf, tr) is List<XYZ> contorno)
		{
			List<int> indices = new List<int>(contorno.Count);
			foreach (XYZ punto in contorno)
			{
				int indice = addPunto(punto);
				// Consecutive points that snap to the same vertex index are merged, so very short
				// edges do not create repeated indices.
				if (indices.Count == 0 || indices[indices.Count - 1] != indice)
				{
					indices.Add(indice);
				}
			}
			// A closing index equal to the first is dropped. For example, indices 4,7,9,4 become
			// 4,7,9.
			if (indices.Count > 2 && indices[0] == indices[indices.Count - 1])
			{
				indices.RemoveAt(indices.Count - 1);
			}
			if (indices.Count >= 3)
			{
				// Each face is written as the marker 1, then the vertex count, then the indices. A
				// quad on vertices 0,1,2,3 appends 1,4,0,1,2,3.
				f.Add(1);
				f.Add(indices.Count);
				f.AddRange(indices);
			}
			return;
		}
		Mesh mesh;
		try
		{
			// 0.3 is the level of detail passed to Face.Triangulate, on its 0-to-1 scale. If
			// triangulation throws or returns null, the face is skipped.
			mesh = face.Triangulate(0.3);
		}
		catch
		{
			return;
		}
		if (mesh == null)
		{
			return;
		}
		PlanarFace? planar = face as PlanarFace;
		// A face normal is passed only for planar faces, transformed like the mesh, so AddMesh can
		// turn triangles to match it. Curved faces keep the winding Triangulate gives.
		AddMesh((tr == null) ? mesh : mesh.get_Transformed(tr), addPunto, f, (planar != null) ? ((tr == null) ? planar.FaceNormal : tr.OfVector(planar.FaceNormal)) : null);
	}

	// Nombre mostrado: familia y tipo, seguidos del id del elemento.
	public static string GetDisplayName(Element e)
	{
		string nombre;
		try
		{
			if (e is FamilyInstance familyInstance)
			{
				// For family instances the name comes from the symbol's family and type names,
				// joined by a fixed separator.
				nombre = familyInstance.Symbol.FamilyName + StringTable.DecodedString180() + familyInstance.Symbol.Name;
			}
			else if (e.Document.GetElement(e.GetTypeId()) is ElementType elementType)
			{
				nombre = ((!string.IsNullOrEmpty(elementType.FamilyName)) ? (elementType.FamilyName + StringTable.DecodedString180() + elementType.Name) : elementType.Name);
			}
			else
			{
				nombre = e.Name;
			}
		}
		catch
		{
			// If reading the type fails, the category name is used, or a fixed string when there
			// is no category.
			nombre = e.Category?.Name ?? StringTable.DecodedString195();
		}
		// The element id is always appended between two fixed strings, so names stay distinct even
		// for elements of the same type.
		return nombre + StringTable.ResourceString2223() + ModelExtensions.ElementIdToLong(e.Id) + StringTable.GetString567();
	}

	// Definición = familia y tipo reales, teclee lo que teclee el usuario en el Revit.
	public static string GetFamilyTypeName(Element e)
	{
		try
		{
			if (e is FamilyInstance familyInstance)
			{
				// The element's own Name is passed as the third text, after the family and type
				// names.
				return MiscHelpers.JoinDistinctTexts(familyInstance.Symbol.FamilyName, familyInstance.Symbol.Name, e.Name);
			}
			if (e.Document.GetElement(e.GetTypeId()) is ElementType elementType)
			{
				return MiscHelpers.JoinDistinctTexts(elementType.FamilyName, elementType.Name, e.Name);
			}
		}
		catch (Exception exception)
		{
			ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2224(), exception);
		}
		// This path is reached when no type is found or the lookup throws; only the category name
		// is passed.
		return MiscHelpers.JoinDistinctTexts(null, null, e.Category?.Name);
	}

	// Identidad de tipo: el UniqueId del símbolo, solo en familias sin anfitrión
	// colocadas sobre un nivel.
	private static string? GetTypeIdentity(Element e)
	{
		try
		{
			// A type identity is given only to unhosted, one-level-based family instances; every
			// other element gets null.
			if (e is FamilyInstance familyInstance && familyInstance.Host == null && familyInstance.Symbol.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBased)
			{
				return familyInstance.Symbol.UniqueId;
			}
		}
		catch (Exception exception)
		{
			ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2225(), exception);
		}
		return null;
	}

	private static string? ResolveLevel(SkpImportSettings settings, Element e)
	{
		string? nombreNivel = null;
		try
		{
			// The element's LevelId comes first; the parameters below are tried only when it is
			// invalid.
			ElementId elementId = e.LevelId;
			if (elementId == ElementId.InvalidElementId)
			{
				// Parameters are tried in this order, and the first one stored as an ElementId
				// with a valid value wins.
				BuiltInParameter[] parametros = new BuiltInParameter[6]
				{
					(BuiltInParameter)(-1001107),
					(BuiltInParameter)(-1001350),
					(BuiltInParameter)(-1001383),
					(BuiltInParameter)(-1002062),
					(BuiltInParameter)(-1007200),
					(BuiltInParameter)(-1114000)
				};
				foreach (BuiltInParameter builtInParameter in parametros)
				{
					Parameter parameter = e.get_Parameter(builtInParameter);
					if (parameter != null && parameter.StorageType == StorageType.ElementId && parameter.AsElementId() != ElementId.InvalidElementId)
					{
						elementId = parameter.AsElementId();
						break;
					}
				}
			}
			if (elementId != ElementId.InvalidElementId)
			{
				// The name is looked up in NombreNivel, which holds every level. An unknown id
				// leaves nombreNivel null.
				settings.NombreNivel.TryGetValue(elementId, out nombreNivel);
			}
		}
		catch (Exception exception)
		{
			ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2226(), exception);
		}
		// The base elevation is the bounding box minimum Z, or 0 when there is no box or reading
		// it fails.
		double cotaPies = 0.0;
		try
		{
			BoundingBoxXYZ boundingBoxXYZ = e.get_BoundingBox(null);
			if (boundingBoxXYZ != null)
			{
				cotaPies = boundingBoxXYZ.Min.Z;
			}
		}
		catch (Exception exception)
		{
			ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2226(), exception);
		}
		// The level name found, the base elevation, the representative levels and a tolerance of
		// 0.1 all go to ResolveLevelName, which decides the final level.
		return MiscHelpers.ResolveLevelName(nombreNivel, cotaPies, settings.Niveles, 0.1);
	}

	// Ejes locales unitarios [origen, X, Y, Z] del elemento: la transformada de la
	// instancia en familias, o los derivados de su ubicación o de su caja si no.
	public static double[] GetPlacementFrame(Element e)
	{
		try
		{
			if (e is FamilyInstance familyInstance)
			{
				Transform transform = familyInstance.GetTransform();
				// Basis vectors are normalized, so any scale in the instance transform is removed
				// and the frame stays unit-length.
				return TransformMath.FromBasis(transform.Origin, transform.BasisX.Normalize(), transform.BasisY.Normalize(), transform.BasisZ.Normalize());
			}
			if (e.Location is LocationPoint locationPoint)
			{
				double rotacion = 0.0;
				try
				{
					rotacion = locationPoint.Rotation;
				}
				catch
				{
				}
				// The frame is rotated about Z by the point's rotation. For a rotation of π/2, X
				// becomes (0,1,0) and Y becomes (-1,0,0). If the rotation cannot be read, 0 is
				// used.
				return TransformMath.FromBasis(locationPoint.Point, new XYZ(Math.Cos(rotacion), Math.Sin(rotacion), 0.0), new XYZ(0.0 - Math.Sin(rotacion), Math.Cos(rotacion), 0.0), XYZ.BasisZ);
			}
			if (e.Location is LocationCurve locationCurve)
			{
				if (locationCurve.Curve is Line line && line.IsBound && line.Length > 1E-06)
				{
					XYZ ejeX = line.Direction.Normalize();
					// For a line, X follows the line and Y is Z×X, a horizontal perpendicular.
					// Direction (1,0,0) gives Y=(0,1,0) and Z=(0,0,1). For nearly vertical lines
					// (|Z| above 0.999), that cross product would be close to zero, so BasisY with
					// its X component removed is used instead.
					XYZ vector = ((!(Math.Abs(ejeX.Z) > 0.999)) ? XYZ.BasisZ.CrossProduct(ejeX).Normalize() : (XYZ.BasisY - ejeX * ejeX.DotProduct(XYZ.BasisY)).Normalize());
					return TransformMath.FromBasis(line.GetEndPoint(0), ejeX, vector, ejeX.CrossProduct(vector).Normalize());
				}
				if (locationCurve.Curve is Arc arc)
				{
					XYZ ejeX = arc.XDirection.Normalize();
					XYZ yDirection = arc.YDirection.Normalize();
					// Arcs use the center as origin and the arc's own X and Y directions as axes.
					return TransformMath.FromBasis(arc.Center, ejeX, yDirection, ejeX.CrossProduct(yDirection).Normalize());
				}
			}
			BoundingBoxXYZ boundingBoxXYZ = e.get_BoundingBox(null);
			if (boundingBoxXYZ != null)
			{
				// Any other element gets an unrotated frame at its bounding box minimum.
				return TransformMath.FromOrigin(boundingBoxXYZ.Min);
			}
		}
		catch (Exception exception)
		{
			ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2227(), exception);
		}
		// Used when nothing above applies or a read throws; vertices then stay in model
		// orientation.
		return TransformMath.Identity();
	}

	// Puntos (en pies) del borde externo antihorario si la cara es planar de un único
	// contorno y al menos triángulo; null en cualquier otro caso (curva, hueco, error).
	private static List<XYZ>? GetOuterLoop(PlanarFace cara, Transform? tr)
	{
		IList<CurveLoop> bucles;
		try
		{
			bucles = cara.GetEdgesAsCurveLoops();
		}
		catch
		{
			return null;
		}
		if (bucles.Count != 1)
		{
			return null;
		}
		List<XYZ> puntos = new List<XYZ>();
		foreach (Curve curva in bucles[0])
		{
			// The last point of each curve is dropped because the next curve in the loop starts at
			// the same point.
			IList<XYZ> teselado = curva.Tessellate();
			for (int i = 0; i < teselado.Count - 1; i++)
			{
				puntos.Add((tr != null) ? tr.OfPoint(teselado[i]) : teselado[i]);
			}
		}
		if (puntos.Count < 3)
		{
			return null;
		}
		XYZ normal = ((tr != null) ? tr.OfVector(cara.FaceNormal) : cara.FaceNormal);
		XYZ suma = XYZ.Zero;
		// Newell's method adds up a normal from the polygon edges. If it points against the face
		// normal, the points run clockwise and are reversed.
		for (int j = 0; j < puntos.Count; j++)
		{
			XYZ actual = puntos[j];
			XYZ siguiente = puntos[(j + 1) % puntos.Count];
			suma += new XYZ((actual.Y - siguiente.Y) * (actual.Z + siguiente.Z), (actual.Z - siguiente.Z) * (actual.X + siguiente.X), (actual.X - siguiente.X) * (actual.Y + siguiente.Y));
		}
		if (suma.DotProduct(normal) < 0.0)
		{
			puntos.Reverse();
		}
		return puntos;
	}

	// Triángulos → caras de tres índices; las aristas que comparte más de un triángulo
	// se marcan con el índice negativo (-i - 1). Los triángulos degenerados (índices
	// repetidos) se descartan.
	private static void AddMesh(Mesh malla, Func<XYZ, int> addPunto, List<int> f, XYZ? normal)
	{
		List<int[]> triangulos = new List<int[]>(malla.NumTriangles);
		for (int i = 0; i < malla.NumTriangles; i++)
		{
			MeshTriangle triangle = malla.get_Triangle(i);
			int[] indices = new int[3]
			{
				addPunto(triangle.get_Vertex(0)),
				addPunto(triangle.get_Vertex(1)),
				addPunto(triangle.get_Vertex(2))
			};
			// Triangles that collapse after vertex snapping are discarded before edges are
			// counted.
			if (indices[0] == indices[1] || indices[1] == indices[2] || indices[2] == indices[0])
			{
				continue;
			}
			// When a reference normal is given, any triangle whose winding points the other way
			// has vertices 1 and 2 swapped, so all triangles of the face face the same side.
			if (normal != null)
			{
				XYZ v = triangle.get_Vertex(0);
				XYZ v2 = triangle.get_Vertex(1);
				XYZ v3 = triangle.get_Vertex(2);
				if ((v2 - v).CrossProduct(v3 - v).DotProduct(normal) < 0.0)
				{
					int segundo = indices[1];
					indices[1] = indices[2];
					indices[2] = segundo;
				}
			}
			triangulos.Add(indices);
		}
		// Edges are counted with the smaller index first, so edge (5,3) and edge (3,5) count as
		// the same edge.
		Dictionary<(int, int), int> usosArista = new Dictionary<(int, int), int>();
		foreach (int[] triangulo in triangulos)
		{
			for (int j = 0; j < 3; j++)
			{
				int desde = triangulo[j];
				int hasta = triangulo[(j + 1) % 3];
				(int, int) arista = ((desde < hasta) ? (desde, hasta) : (hasta, desde));
				int value;
				usosArista[arista] = (usosArista.TryGetValue(arista, out value) ? (value + 1) : 1);
			}
		}
		foreach (int[] triangulo in triangulos)
		{
			f.Add(1);
			f.Add(3);
			for (int k = 0; k < 3; k++)
			{
				int desde = triangulo[k];
				int hasta = triangulo[(k + 1) % 3];
				// An edge shared by more than one triangle is written as the negated start index
				// minus one. Index 5 becomes -6, and index 0 becomes -1, so 0 remains
				// distinguishable.
				f.Add((usosArista[((desde < hasta) ? (desde, hasta) : (hasta, desde))] > 1) ? (-desde - 1) : desde);
			}
		}
	}

	/// <summary>
	/// Per-call state for BuildGeometry. partes, doc and Result must all be set before
	/// GetMaterialPart or GetVertexIndex is called.
	/// </summary>
	private sealed class ExportContext
	{
		/// <summary>
		/// Keyed by material id as a long. Each value pairs the mesh part with a map from snapped
		/// coordinates to vertex index.
		/// </summary>
		public Dictionary<long, (MeshPart, Dictionary<(long, long, long), int>)> partes = null!;

		public Document doc = null!;

		public SkpFamilyDefinition Result = null!;

		/// <summary>
		/// Non-null only in the single-instance case. ToModelPoint then scales points and does not
		/// apply inv.
		/// </summary>
		public Transform? simbolo;

		/// <summary>
		/// Inverse of the placement frame, used for every other element to bring model points into
		/// the element frame.
		/// </summary>
		public double[]? inv;

		internal (MeshPart, Dictionary<(long, long, long), int>) GetMaterialPart(ElementId id)
		{
			long key = ModelExtensions.ElementIdToLong(id);
			if (partes.TryGetValue(key, out var part))
			{
				return part;
			}
			// InvalidElementId, or an id that is not a Material, produces a part with a null
			// material name.
			Material? material = id != ElementId.InvalidElementId ? doc.GetElement(id) as Material : null;
			if (material != null)
			{
				// A material is recorded in Result only when its part is first created, so each
				// material is added at most once per element.
				Result.Materiales.Add(material.Id);
			}
			MeshPart meshPart = new MeshPart
			{
				Material = material == null ? null : MaterialConverter.SanitizeMaterialName(material)
			};
			part = (meshPart, new Dictionary<(long, long, long), int>());
			partes[key] = part;
			return part;
		}

		/// <summary>
		/// The factor 12 turns Revit's internal feet into inches. The inverse-transform path
		/// applies only the inverse frame.
		/// </summary>
		internal XYZ ToModelPoint(XYZ a) => simbolo != null ? new XYZ(a.X * 12.0, a.Y * 12.0, a.Z * 12.0) : TransformMath.TransformPoint(inv!, a);

		internal int GetVertexIndex((MeshPart, Dictionary<(long, long, long), int>) p, XYZ a)
		{
			// Points are snapped to a grid of 0.0001 units. For example, X 1.23456 gives key 12346
			// and stored coordinate 1.2346, so nearby points share one vertex.
			XYZ punto = ToModelPoint(a);
			(long, long, long) key = ((long)Math.Round(punto.X * 10000.0), (long)Math.Round(punto.Y * 10000.0), (long)Math.Round(punto.Z * 10000.0));
			if (p.Item2.TryGetValue(key, out int index))
			{
				return index;
			}
			// The new index is the part's current Vertices value, read before the three
			// coordinates are appended.
			index = p.Item1.Vertices;
			p.Item1.V.Add(Math.Round(punto.X, 4));
			p.Item1.V.Add(Math.Round(punto.Y, 4));
			p.Item1.V.Add(Math.Round(punto.Z, 4));
			p.Item2[key] = index;
			return index;
		}
	}
}
