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
	/// <summary>
	/// Pares de tramos de servicios distintos (o del mismo) más juntos que la separación mínima
	/// de su pareja en las reglas. La separación real es la distancia entre ejes, muestreada a lo
	/// largo de cada tramo, menos los dos radios. Los tramos unidos entre sí no se comparan.
	/// </summary>
	public static List<ServiceClearance> Check(Document doc, IEnumerable<Element> elementos, IList<SystemPairRule> reglas)
	{
		List<RouteRequest> tramos = (elementos ?? Enumerable.Empty<Element>()).OfType<MEPCurve>().Select(e => Leer(doc, e)).Where(t => t != null).ToList();
		double margenPies = UnitUtils.ConvertToInternalUnits(reglas.Count == 0 ? 0 : reglas.Max(r => r.MinMm), UnitTypeId.Millimeters);
		var celdas = new Dictionary<(int, int, int), List<int>>();
		for (int i = 0; i < tramos.Count; i++)
			foreach (var celda in GetGridCells(tramos[i], margenPies))
			{
				if (!celdas.TryGetValue(celda, out var lista)) celdas[celda] = lista = new List<int>();
				lista.Add(i);
			}
		var vistos = new HashSet<(int, int)>();
		var resultado = new List<ServiceClearance>();
		foreach (List<int> lista in celdas.Values)
			for (int a = 0; a < lista.Count; a++)
				for (int b = a + 1; b < lista.Count; b++)
				{
					int i = Math.Min(lista[a], lista[b]), j = Math.Max(lista[a], lista[b]);
					if (i == j || !vistos.Add((i, j))) continue;
					RouteRequest p = tramos[i], q = tramos[j];
					if (Unidos(p.ElementId, q.ElementId, doc)) continue;
					double minimo = GetMinSeparationMm(reglas, p.Servicio, q.Servicio);
					double real = UnitUtils.ConvertFromInternalUnits(Math.Max(0, Distancia(p.Curva, q.Curva) - p.RadioPies - q.RadioPies), UnitTypeId.Millimeters);
					if (minimo <= 0 || real >= minimo) continue;
					resultado.Add(new ServiceClearance
					{
						IdA = p.ElementId, IdB = q.ElementId, NombreA = p.Nombre, NombreB = q.Nombre,
						ServicioA = p.Servicio, ServicioB = q.Servicio, RealMm = Math.Round(real, 1), MinMm = minimo, Nivel = p.Nivel
					});
				}
		return resultado.OrderBy(c => c.RealMm).ToList();
	}

	private static RouteRequest Leer(Document doc, MEPCurve tramo)
	{
		Curve curva = (tramo.Location as LocationCurve)?.Curve;
		if (curva == null) return null;
		XYZ a = curva.GetEndPoint(0), b = curva.GetEndPoint(1);
		double radio = tramo.Diameter > 0 ? tramo.Diameter / 2 : Math.Max(tramo.Width, tramo.Height) / 2;
		if (radio <= 0)
			foreach (BuiltInParameter medida in MedidasDeRespaldo)
			{
				double valor = tramo.get_Parameter(medida)?.AsDouble() ?? 0;
				if (valor > 0) { radio = valor / 2; break; }
			}
		return new RouteRequest
		{
			ElementId = tramo.Id,
			Nombre = tramo.Name,
			Nivel = (doc.GetElement(tramo.LevelId) as Level)?.Name ?? StringTable.GetString56(),
			Servicio = ServicioDe(doc, tramo),
			Curva = curva,
			Caja = tramo.get_BoundingBox(null) ?? new BoundingBoxXYZ { Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)), Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)) },
			RadioPies = radio
		};
	}

	/// <summary>El servicio de un tramo: por su categoría, y en tuberías por la clasificación de su sistema.</summary>
	private static EndpointKind ServicioDe(Document doc, MEPCurve tramo)
	{
		var categoria = tramo.Category == null ? BuiltInCategory.INVALID : (BuiltInCategory)tramo.Category.Id.IntegerValue;
		if (categoria == BuiltInCategory.OST_Conduit || categoria == BuiltInCategory.OST_CableTray) return EndpointKind.Electrico;
		if (categoria == BuiltInCategory.OST_DuctCurves || categoria == BuiltInCategory.OST_FlexDuctCurves) return EndpointKind.Mecanico;
		var tipo = doc.GetElement(tramo.MEPSystem?.GetTypeId() ?? ElementId.InvalidElementId) as Autodesk.Revit.DB.Plumbing.PipingSystemType;
		switch (tipo?.SystemClassification)
		{
			case MEPSystemClassification.Sanitary: return EndpointKind.Desague;
			case MEPSystemClassification.Vent: return EndpointKind.Ventilacion;
			case MEPSystemClassification.DomesticColdWater:
			case MEPSystemClassification.DomesticHotWater: return EndpointKind.AguaPotable;
			case MEPSystemClassification.FireProtectWet: return EndpointKind.ContraIncendios;
			default: return EndpointKind.Otro;
		}
	}

	private static bool Unidos(ElementId a, ElementId b, Document doc)
	{
		var gestor = (doc.GetElement(a) as MEPCurve)?.ConnectorManager;
		if (gestor == null) return false;
		foreach (Connector c in gestor.Connectors)
			foreach (Connector r in c.AllRefs)
				if (r.Owner != null && r.Owner.Id == b) return true;
		return false;
	}

	/// <summary>La menor distancia entre dos curvas, muestreando MUESTRAS puntos de cada una contra los tramos de la otra.</summary>
	private static double Distancia(Curve p, Curve q)
	{
		double menor = double.MaxValue;
		XYZ p0 = p.GetEndPoint(0), p1 = p.GetEndPoint(1), q0 = q.GetEndPoint(0), q1 = q.GetEndPoint(1);
		for (int k = 0; k <= MUESTRAS; k++)
		{
			double t = (double)k / MUESTRAS;
			menor = Math.Min(menor, AlTramo(p0 + (p1 - p0) * t, q0, q1));
			menor = Math.Min(menor, AlTramo(q0 + (q1 - q0) * t, p0, p1));
		}
		return menor;
	}

	private static double AlTramo(XYZ punto, XYZ a, XYZ b)
	{
		XYZ ab = b - a;
		double largo = ab.DotProduct(ab);
		double t = largo <= 1e-12 ? 0 : Math.Max(0, Math.Min(1, (punto - a).DotProduct(ab) / largo));
		return punto.DistanceTo(a + ab * t);
	}

	private static double GetMinSeparationMm(IList<SystemPairRule> reglas, EndpointKind origen, EndpointKind destino)
	{
		double? maximo = null;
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
			if (!maximo.HasValue || item.MinMm > maximo.Value)
			{
				maximo = item.MinMm;
			}
		}
		if (maximo.HasValue)
		{
			return maximo.Value;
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
