/*
 * Provides the shared lookups for routing: the minimum clearance between two system kinds, taken
 * from the SizingTables pair rules, and the 6.5-foot grid cells covered by an element's bounding
 * box widened by a margin. The static constructor fills the category and parameter arrays before
 * any member of the class is used. RouteRequest carries one element's id, names, system kind,
 * curve, box and radius into the cell search.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using Electrical.Catalog;
namespace CompletenessCheck;

public static class CableRouting
{
	private const string MODULO = "SelreTix";

	/// <summary>
	/// Edge length of each cubic grid cell in Revit's internal feet. Changing it changes every cell
	/// index that GetGridCells produces.
	/// </summary>
	private const double CELDA_PIES = 6.5;

	private const int MUESTRAS = 12;

	public static readonly BuiltInCategory[] Categorias;

	private static readonly BuiltInParameter[] MedidasDeRespaldo;

	public static List<SystemPairRule> LoadCircuits()
	{
		return SizingTables.GetPipeSeparations(SizingTables.ActiveStandard());
	}

	public static string ToLabel(EndpointKind kind)
	{
		return SystemNames.GetSystemLabel(kind);
	}

	/// <summary>
	/// Returns the largest MinMm among rules that match the pair in either order, so rules (A,B,50)
	/// and (B,A,80) give 80. The search skips the Otro/Otro rule and uses it only as a fallback. If
	/// no such rule exists either, the result is 0.
	/// </summary>
	private static double GetMinSeparationMm(IList<SystemPairRule> reglas, EndpointKind origen, EndpointKind destino)
	{
		double? val = null;
		foreach (SystemPairRule item in reglas)
		{
			if (item.FromSystem == EndpointKind.Otro && item.ToSystem == EndpointKind.Otro)
			{
				continue;
			}
			bool coincide = (item.FromSystem == origen && item.ToSystem == destino) || (item.FromSystem == destino && item.ToSystem == origen);
			if (!coincide)
			{
				continue;
			}
			if (!val.HasValue || item.MinMm > val.Value)
			{
				val = item.MinMm;
			}
		}
		if (val.HasValue)
		{
			return val.Value;
		}
		return reglas.FirstOrDefault((SystemPairRule regla) => regla.FromSystem == EndpointKind.Otro && regla.ToSystem == EndpointKind.Otro)?.MinMm ?? 0.0;
	}

	/// <summary>
	/// Cell ranges are inclusive and use Floor, so negative coordinates fall into the cell below
	/// zero. With margin 0.5, X from 1 to 14 gives floor(0.5/6.5)=0 to floor(14.5/6.5)=2, so cells
	/// 0 to 2. The iterator is lazy, so a null Caja only fails once enumeration starts.
	/// </summary>
	private static IEnumerable<(int, int, int)> GetGridCells(RouteRequest elemento, double margenPies)
	{
		XYZ min = elemento.Caja.Min;
		XYZ max = elemento.Caja.Max;
		int minX = (int)Math.Floor((min.X - margenPies) / CELDA_PIES);
		int maxX = (int)Math.Floor((max.X + margenPies) / CELDA_PIES);
		int minY = (int)Math.Floor((min.Y - margenPies) / CELDA_PIES);
		int maxY = (int)Math.Floor((max.Y + margenPies) / CELDA_PIES);
		int minZ = (int)Math.Floor((min.Z - margenPies) / CELDA_PIES);
		int maxZ = (int)Math.Floor((max.Z + margenPies) / CELDA_PIES);
		for (int x = minX; x <= maxX; x++)
		{
			for (int y = minY; y <= maxY; y++)
			{
				for (int z = minZ; z <= maxZ; z++)
				{
					yield return (x, y, z);
				}
			}
		}
	}

	static CableRouting()
	{
		Categorias = new BuiltInCategory[6]
		{
			BuiltInCategory.OST_PipeCurves,
			BuiltInCategory.OST_FlexPipeCurves,
			BuiltInCategory.OST_DuctCurves,
			BuiltInCategory.OST_FlexDuctCurves,
			BuiltInCategory.OST_Conduit,
			BuiltInCategory.OST_CableTray
		};
		MedidasDeRespaldo = new BuiltInParameter[9]
		{
			BuiltInParameter.RBS_CONDUIT_OUTER_DIAM_PARAM,
			BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM,
			BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM,
			BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM,
			BuiltInParameter.RBS_CURVE_WIDTH_PARAM,
			BuiltInParameter.RBS_CURVE_HEIGHT_PARAM,
			BuiltInParameter.RBS_CURVE_DIAMETER_PARAM,
			BuiltInParameter.RBS_PIPE_OUTER_DIAMETER,
			BuiltInParameter.RBS_PIPE_DIAMETER_PARAM
		};
	}

	private sealed class RouteRequest
	{
		public Autodesk.Revit.DB.ElementId ElementId = Autodesk.Revit.DB.ElementId.InvalidElementId;

		public string Nombre = StringTable.GetString56();

		public string Nivel = StringTable.GetString56();

		public EndpointKind Servicio;

		public Curve Curva = null;

		public BoundingBoxXYZ Caja = null;

		public double RadioPies;
	}
}
