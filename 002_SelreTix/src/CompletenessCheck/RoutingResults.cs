/*
 * Holds the in-memory result of routing: circuits with their panel and nodes, runs between two
 * plan points tagged with circuit ids and a verdict, outlets left without a circuit, and zones.
 * RouteSet links these by matching each run's circuit ids to Circuit2.Id. It derives counts, total
 * routed length and per-circuit summaries on every read from the current Tramos list. A run counts
 * as routed only when its Estado is Enposicion; every other verdict counts as not routed.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using App.Text;
using Electrical.Catalog;

namespace CompletenessCheck;

public sealed class PanelRef
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private long id;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Point2D position;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string nombre = StringTable.GetString56();

	public long Id
	{
		get
		{
			return id;
		}
		set
		{
			id = value;
		}
	}

	public string Nombre
	{
		get
		{
			return nombre;
		}
		set
		{
			nombre = value;
		}
	}

	public Point2D Position
	{
		get
		{
			return position;
		}
		set
		{
			position = value;
		}
	}
}

/// <summary>
/// Defaults to gauge 12 and the Iluminacion category. Origen starts null and Nodos starts empty.
/// </summary>
public sealed class Circuit2
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string panel = StringTable.GetString56();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string nombre = StringTable.GetString56();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int awg = 12;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private LoadUsage categoria = LoadUsage.Iluminacion;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private List<PanelRef> nodos = new List<PanelRef>();

	public long Id
	{
		get
		{
			return id;
		}
		set
		{
			id = value;
		}
	}

	public string Panel
	{
		get
		{
			return panel;
		}
		set
		{
			panel = value;
		}
	}

	public string Nombre
	{
		get
		{
			return nombre;
		}
		set
		{
			nombre = value;
		}
	}

	public int Awg
	{
		get
		{
			return awg;
		}
		set
		{
			awg = value;
		}
	}

	public long SistemaId
	{
		get
		{
			return sistemaId;
		}
		set
		{
			sistemaId = value;
		}
	}

	public LoadUsage Categoria
	{
		get
		{
			return categoria;
		}
		set
		{
			categoria = value;
		}
	}

	public PanelRef Origen
	{
		get
		{
			return origen;
		}
		set
		{
			origen = value;
		}
	}

	public List<PanelRef> Nodos
	{
		get
		{
			return nodos;
		}
		set
		{
			nodos = value;
		}
	}

	/// <summary>
	/// If Panel is blank or whitespace, the label is just Nombre. Otherwise Panel, the separator
	/// string from StringTable and Nombre are joined.
	/// </summary>
	public string Etiqueta
	{
		get
		{
			if (string.IsNullOrWhiteSpace(Panel))
			{
				return Nombre;
			}
			return Panel + StringTable.GetString356() + Nombre;
		}
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private long id;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private long sistemaId;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private PanelRef origen;

	public override string ToString()
	{
		return Etiqueta;
	}
}

/// <summary>
/// A run links to circuits by id only, so one run can carry several circuits, and RouteSet counts
/// such runs as grouped.
/// </summary>
public sealed class Run
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private List<long> circuitos = new List<long>();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private LoadUsage categoria = LoadUsage.Iluminacion;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private ObstacleVerdict estado = ObstacleVerdict.Enposicion;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int conductores;

	public Point2D EndA
	{
		get
		{
			return endA;
		}
		set
		{
			endA = value;
		}
	}

	public Point2D EndB
	{
		get
		{
			return endB;
		}
		set
		{
			endB = value;
		}
	}

	public List<long> Circuitos
	{
		get
		{
			return circuitos;
		}
		set
		{
			circuitos = value;
		}
	}

	public LoadUsage Categoria
	{
		get
		{
			return categoria;
		}
		set
		{
			categoria = value;
		}
	}

	public ObstacleVerdict Estado
	{
		get
		{
			return estado;
		}
		set
		{
			estado = value;
		}
	}

	/// <summary>
	/// Recomputed on each read from the current endpoints, so moving EndA or EndB changes the
	/// length at once.
	/// </summary>
	public double LargoM => EndA.DistanceTo(EndB);

	public bool SeCrea => Estado == ObstacleVerdict.Enposicion;

	public int Conductores
	{
		get
		{
			return conductores;
		}
		set
		{
			conductores = value;
		}
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Point2D endA;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Point2D endB;

	/// <summary>
	/// Circuitos gets a new list, so adding ids to the clone leaves the original's list untouched.
	/// The other members are copied by assignment.
	/// </summary>
	public Run Clone()
	{
		return new Run
		{
			EndA = EndA,
			EndB = EndB,
			Circuitos = new List<long>(Circuitos),
			Categoria = Categoria,
			Estado = Estado,
			Conductores = Conductores
		};
	}
}

public sealed class Zone
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string nombre = StringTable.GetString56();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private BoundingBox caja = new BoundingBox();

	public string Nombre
	{
		get
		{
			return nombre;
		}
		set
		{
			nombre = value;
		}
	}

	public BoundingBox Caja
	{
		get
		{
			return caja;
		}
		set
		{
			caja = value;
		}
	}
}

/// <summary>
/// Defaults to Iluminacion, like circuits and runs. Outlets with no circuit are listed in
/// RouteSet.SinCircuito.
/// </summary>
public sealed class Outlet
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private long id;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private Point2D position;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string nombre = StringTable.GetString56();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private LoadUsage categoria = LoadUsage.Iluminacion;

	public long Id
	{
		get
		{
			return id;
		}
		set
		{
			id = value;
		}
	}

	public string Nombre
	{
		get
		{
			return nombre;
		}
		set
		{
			nombre = value;
		}
	}

	public Point2D Position
	{
		get
		{
			return position;
		}
		set
		{
			position = value;
		}
	}

	public LoadUsage Categoria
	{
		get
		{
			return categoria;
		}
		set
		{
			categoria = value;
		}
	}
}

/// <summary>
/// One row of Summarize's output: Tramos and LargoM cover only routed runs, and NoRuteados covers
/// the rest.
/// </summary>
public sealed class CircuitSummary
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string etiqueta = StringTable.GetString56();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private LoadUsage categoria;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private string categoriaTexto = StringTable.GetString56();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int tramos;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private int noRuteados;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private double largoM;

	public string Etiqueta
	{
		get
		{
			return etiqueta;
		}
		set
		{
			etiqueta = value;
		}
	}

	public LoadUsage Categoria
	{
		get
		{
			return categoria;
		}
		set
		{
			categoria = value;
		}
	}

	public string CategoriaTexto
	{
		get
		{
			return categoriaTexto;
		}
		set
		{
			categoriaTexto = value;
		}
	}

	public int Tramos
	{
		get
		{
			return tramos;
		}
		set
		{
			tramos = value;
		}
	}

	public int NoRuteados
	{
		get
		{
			return noRuteados;
		}
		set
		{
			noRuteados = value;
		}
	}

	public double LargoM
	{
		get
		{
			return largoM;
		}
		set
		{
			largoM = value;
		}
	}
}

public sealed class RouteSet
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private List<Circuit2> circuitos = new List<Circuit2>();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private List<Run> tramos = new List<Run>();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private List<Outlet> sinCircuito = new List<Outlet>();

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private double cotaM;

	public List<Circuit2> Circuitos
	{
		get
		{
			return circuitos;
		}
		set
		{
			circuitos = value;
		}
	}

	public List<Run> Tramos
	{
		get
		{
			return tramos;
		}
		set
		{
			tramos = value;
		}
	}

	public List<Outlet> SinCircuito
	{
		get
		{
			return sinCircuito;
		}
		set
		{
			sinCircuito = value;
		}
	}

	public double CotaM
	{
		get
		{
			return cotaM;
		}
		set
		{
			cotaM = value;
		}
	}

	/// <summary>
	/// Each of these counts walks Tramos afresh, so they always match the current list. Example:
	/// routed runs of length 3 and 4 plus one blocked run of length 10 give Creables 2, NoRuteados
	/// 1 and LargoTotalM 7.
	/// </summary>
	public int Creables => Tramos.Count((Run tramo) => tramo.SeCrea);

	public int NoRuteados => Tramos.Count((Run tramo) => !tramo.SeCrea);

	/// <summary>
	/// Counts runs that carry more than one circuit id. A run with an empty id list is not counted
	/// here but still counts in Creables or NoRuteados.
	/// </summary>
	public int Agrupados => Tramos.Count((Run tramo) => tramo.Circuitos.Count > 1);

	public double LargoTotalM => Tramos.Where((Run tramo) => tramo.SeCrea).Sum((Run tramo) => tramo.LargoM);

	/// <summary>
	/// False for an empty set and for a set whose runs are all unrouted.
	/// </summary>
	public bool Valido => Creables > 0;

	/// <summary>
	/// Builds one summary per circuit, in Circuitos order, from the runs whose id list contains
	/// that circuit's Id. A run shared by two circuits counts fully in both summaries, so the
	/// summed LargoM of all summaries can exceed LargoTotalM. A circuit with no matching runs gets
	/// zero counts and zero length, and circuits that share an Id get identical figures.
	/// </summary>
	public List<CircuitSummary> Summarize()
	{
		List<CircuitSummary> resumen = new List<CircuitSummary>();
		foreach (Circuit2 circuito in Circuitos)
		{
			// Contains counts a run once even if the run lists the same id twice.
			List<Run> delCircuito = Tramos.Where((Run tramo) => tramo.Circuitos.Contains(circuito.Id)).ToList();
			resumen.Add(new CircuitSummary
			{
				Etiqueta = circuito.Etiqueta,
				Categoria = circuito.Categoria,
				Tramos = delCircuito.Count((Run tramo) => tramo.SeCrea),
				NoRuteados = delCircuito.Count((Run tramo) => !tramo.SeCrea),
				LargoM = delCircuito.Where((Run tramo) => tramo.SeCrea).Sum((Run tramo) => tramo.LargoM)
			});
		}
		return resumen;
	}
}
